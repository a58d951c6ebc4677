// Stand-in for the bridge engine of InfraPilot's older PowerShell edition (Compatibility/Admin.ps1, a whole Windows
// program, not rebuilt). The powershell.exe stand-in runs it. With IP_NATIVE_BRIDGE=1 it speaks Bridge's file protocol
// in IP_BRIDGE_DIR (`ready`; each <id>.request answered by <id>.reply; `stop`; it exits when IP_PARENT_PID is gone) and
// does the actions whose results InfraPilot reads, with InfraPilot's own classes; every other action gets one window
// naming it. Started without the bridge (Uruchom starszą wersję awaryjną) it says that the older edition is not here.
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace InfraPilot;

static class Engine
{
    static string dir = "", session = "";
    static int parent;
    static bool busy, own;

    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        if (Environment.GetEnvironmentVariable("IP_NATIVE_BRIDGE") != "1")
        {
            MessageBox.Show("Starsza wersja InfraPilot (PowerShell) jest programem Windows i nie ma jej w tym środowisku. Korzystaj z bieżącej wersji.", "InfraPilot – starsza wersja");
            return;
        }
        dir = Environment.GetEnvironmentVariable("IP_BRIDGE_DIR")!;
        session = Environment.GetEnvironmentVariable("TKLM_VAULT_SESSION") ?? "";
        parent = int.Parse(Environment.GetEnvironmentVariable("IP_PARENT_PID")!);
        var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += (_, _) => Tick();
        timer.Start();
        File.WriteAllText(Path.Combine(dir, "ready"), "1");
        Application.Run();
    }

    // Runs on the UI thread, also while a dialog is open: `stop` and the parent's exit end the engine at any time.
    static void Tick()
    {
        if (File.Exists(Path.Combine(dir, "stop")) || !Alive(parent))
        {
            if (own) Bw(null, "lock"); // the session it opened (Zaloguj CLI); a borrowed one is the program's to lock
            Environment.Exit(0);
        }
        if (busy) return;
        var request = Directory.GetFiles(dir, "*.request").FirstOrDefault();
        if (request == null) return;
        busy = true;
        try
        {
            var r = JsonNode.Parse(File.ReadAllText(request))!;
            File.Delete(request);
            bool ok = true; string message = "", rustInfo = "";
            try
            {
                var targets = r["records"]!.AsArray().Select(x => (string)x!).Select(id => Catalog.Parse(id, File.ReadAllLines(id)) ?? throw new InvalidDataException("Nieprawidłowy profil.")).ToArray();
                rustInfo = Handle((string)r["action"]!, targets);
            }
            catch (Exception e) { ok = false; message = e.Message; }
            var reply = Path.ChangeExtension(request, ".reply");
            File.WriteAllText(reply + ".tmp", JsonSerializer.Serialize(new { ok, unlocked = session.Length > 0, message, rustInfo }));
            File.Move(reply + ".tmp", reply);
        }
        finally { busy = false; }
    }

    static bool Alive(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return true; }
        catch (ArgumentException) { return false; }
    }

    internal static string Title(string action) => "InfraPilot (starsza wersja) – " + action;

    static void Box(string action, string text) => MessageBox.Show(text, Title(action));

    static string Handle(string action, Profile[] targets)
    {
        Profile One() => targets.Length == 1 ? targets[0] : throw new InvalidOperationException("Wybierz profil.");
        switch (action)
        {
            case "Konto CLI": Account(action); break;
            case "vault-login": Login(action); break;
            case "Szyfrowanie kopii": BackupPassword(action); break;
            case "Cel backupu": Destination(action); break;
            case "Przywroc katalog": Restore(action); break;
            case "remote-details": RemoteDetails(action, One()); break;
            case "rust-refresh":
                return targets.Length == 1 ? "RustDesk ID: " + (One().RustId.Length > 0 ? One().RustId : One().Host) + (One().BravebexUrl.Length > 0 ? " | BravebexDesk: " + One().BravebexUrl : "") : "";
            case "bravebex": Open(One().BravebexUrl, "BravebexDesk"); break;
            case "Beszel": using (var beszel = new Beszel()) Open(beszel.Hub, "huba Beszel (Status Beszel)"); break;
            case "beszel-open": Open(One().BeszelUrl, "monitoringu Beszel"); break;
            case "Status Beszel": BeszelAccount(action); break;
            case "WinSCP / SFTP": WinScp(One()); break;
            default: Box(action, "„" + action + "” obsługuje starsza wersja InfraPilot (PowerShell), której nie ma w tym środowisku."); break;
        }
        return "";
    }

    // Bitwarden CLI (the bw.exe of PATH) with the data folder NativeVault uses.
    static string Bw(string? password, params string[] args)
    {
        var psi = new ProcessStartInfo("bw.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["BITWARDENCLI_APPDATA_DIR"] = Path.Combine(Program.BasePath, "VaultCLI");
        if (password != null) psi.Environment["JALLENO_BW_PASSWORD"] = password;
        using var p = Process.Start(psi)!;
        var error = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode == 0 ? output.Trim() : throw new InvalidOperationException("Bitwarden CLI: " + error.Result.Trim());
    }

    static void Account(string action)
    {
        using var d = new Dialog(action, "Serwer Vaultwarden, z którym łączy się Bitwarden CLI.");
        var server = d.Field("Adres serwera", (string?)JsonNode.Parse(Bw(null, "status"))!["serverUrl"] ?? "https://vault.jalleno.pl");
        if (!d.Ask()) return;
        if (!Web(server.Text.Trim())) throw new InvalidDataException("Nieprawidłowy adres serwera.");
        Bw(null, "config", "server", server.Text.Trim());
    }

    static void Login(string action)
    {
        using var d = new Dialog(action, "Logowanie Bitwarden CLI do sejfu. Sesja trwa do zatrzymania operacji pomocniczych.");
        var email = d.Field("E-mail");
        var password = d.Field("Hasło główne", secret: true);
        if (!d.Ask()) return;
        session = Bw(password.Text, "login", email.Text.Trim(), "--passwordenv", "JALLENO_BW_PASSWORD", "--raw");
        own = true;
    }

    // The hub and its account where Beszel reads them: beszel.json and the password as EncryptHex.
    static void BeszelAccount(string action)
    {
        var old = File.Exists(Beszel.AccountPath) ? JsonSerializer.Deserialize<Beszel.Account>(File.ReadAllText(Beszel.AccountPath)) : null;
        using var d = new Dialog(action, "Konto huba Beszel, z którego InfraPilot co 60 s odczytuje stan, CPU, RAM, dysk i sieć hostów.");
        var hub = d.Field("Adres HTTPS huba", old?.Hub ?? "");
        var email = d.Field("E-mail", old?.Email ?? "");
        var password = d.Field("Hasło", secret: true);
        if (!d.Ask()) return;
        if (!Uri.TryCreate(hub.Text.Trim(), UriKind.Absolute, out var u) || u.Scheme != "https" || email.Text.Trim().Length == 0 || password.Text.Length == 0)
            throw new InvalidDataException("Podaj adres HTTPS huba, e-mail i hasło.");
        Directory.CreateDirectory(Program.BasePath);
        WindowsSecrets.Text(Beszel.AccountPath, JsonSerializer.Serialize(new Beszel.Account(u.GetLeftPart(UriPartial.Path).TrimEnd('/'), email.Text.Trim())));
        WindowsSecrets.Text(Beszel.PasswordPath, WindowsSecrets.EncryptHex(password.Text));
    }

    static void BackupPassword(string action)
    {
        var flag = Path.Combine(Program.BasePath, "backup-local-secrets.flag");
        using var d = new Dialog(action, "Hasło szyfruje kopie katalogu (.ipbackup) i konfiguracji switchy (.ipcfg). Bez niego kopii nie odczytasz.");
        var a = d.Field("Hasło kopii", secret: true);
        var b = d.Field("Powtórz hasło", secret: true);
        var locals = d.Check("Dołącz do kopii hasła i klucze zapisane lokalnie (Local)", File.Exists(flag));
        if (!d.Ask()) return;
        if (a.Text.Length == 0 || a.Text != b.Text) throw new InvalidDataException("Hasła są puste lub różne. Hasła kopii nie zmieniono.");
        Directory.CreateDirectory(Program.BasePath);
        WindowsSecrets.Text(NativeBackup.PasswordFile, WindowsSecrets.EncryptHex(a.Text));
        if (locals.Checked) File.WriteAllText(flag, ""); else File.Delete(flag);
    }

    static void Destination(string action)
    {
        var file = Path.Combine(Program.BasePath, "backup-destination.txt");
        using var d = new Dialog(action, "Folder (np. dysk sieciowy), do którego Backup kopiuje plik .ipbackup i sprawdza SHA-256. Pusty = bez kopii zewnętrznej.");
        var folder = d.Field("Folder docelowy", File.Exists(file) ? File.ReadAllText(file).Trim() : "");
        if (!d.Ask()) return;
        var path = folder.Text.Trim();
        if (path.Length == 0) { File.Delete(file); return; }
        if (!Path.IsPathFullyQualified(path) || !Directory.Exists(path)) throw new DirectoryNotFoundException("Brak folderu: " + path);
        WindowsSecrets.Text(file, path);
    }

    // Reads the document NativeBackup.Create writes; adds what the catalogue lacks and overwrites nothing.
    static void Restore(string action)
    {
        var backups = Path.Combine(Program.BasePath, "Backups");
        using var d = new Dialog(action, "Przywraca profile, bibliotekę skryptów i sekrety lokalne z kopii. Istniejące profile i pliki pozostają bez zmian.");
        var file = d.Field("Plik kopii (.ipbackup)", Directory.Exists(backups) ? Directory.GetFiles(backups, "*.ipbackup").OrderBy(x => x).LastOrDefault() ?? "" : "");
        var password = d.Field("Hasło kopii", secret: true);
        if (!d.Ask()) return;
        var doc = JsonNode.Parse(NativeBackup.Decrypt(File.ReadAllText(file.Text.Trim()), password.Text))!;
        if ((string?)doc["Tool"] != "JALLENO-Remote-Catalog") throw new InvalidDataException("To nie jest kopia katalogu InfraPilot.");
        var hosts = Path.Combine(Program.BasePath, "Hosts");
        Directory.CreateDirectory(hosts);
        var taken = Directory.GetFiles(hosts, "*.txt").Select(x => Catalog.Parse(x, File.ReadAllLines(x))).OfType<Profile>().Select(WindowsSecrets.Endpoint).ToHashSet(StringComparer.OrdinalIgnoreCase);
        int added = 0, present = 0, invalid = 0, secrets = 0;
        foreach (var e in doc["Entries"]!.AsArray())
        {
            string S(string key) => e![key]?.ToString() ?? "";
            try
            {
                string pub = S("PublicKey"), pubPath = pub.Length > 0 ? Path.ChangeExtension(WindowsSecrets.LocalKeyPath(pub), ".pub") : "";
                string[] lines = { "Name: " + S("Id"), "Label: " + S("Name"), "Description: " + S("Description"), "Location: " + S("Location"),
                    "Group: " + S("Group"), "Device: " + S("Type"), "Platform: " + S("Platform"), "Mode: " + S("Mode"), "Host: " + S("Host"),
                    "Port: " + S("Port"), "User: " + S("User"), "Web URL: " + S("WebUrl"), "Public key: " + pubPath, "Key storage: " + S("KeyStorage"),
                    "Credential storage: " + S("CredentialStorage"), "Vault Login ID: " + S("VaultId"), "RustDesk ID: " + S("RustId"),
                    "Beszel URL: " + S("BeszelUrl"), "BravebexDesk URL: " + S("BravebexUrl"), "Favorite: " + (S("Favorite") == "true" ? "yes" : "no"),
                    "Serial port: " + S("SerialPort"), "Serial baud: " + (S("SerialBaud") == "0" ? "" : S("SerialBaud")), "Serial preset: " + S("SerialPreset"),
                    "Date: " + S("Created"), "Last launch: " + S("LastLaunch") };
                var p = Catalog.Parse("", lines) ?? throw new InvalidDataException();
                if (!taken.Add(WindowsSecrets.Endpoint(p))) { present++; continue; }
                if (pubPath.Length > 0) Create(pubPath, pub + "\n");
                if (S("Key").Length > 0 && Create(WindowsSecrets.LocalKeyPath(pub), S("Key"))) secrets++;
                if (S("Password").Length > 0 && Create(WindowsSecrets.LocalPasswordPath(p), WindowsSecrets.EncryptHex(S("Password")))) secrets++;
                Create(Path.Combine(hosts, "restored-" + WindowsSecrets.Hash(WindowsSecrets.Endpoint(p)) + ".txt"), string.Join(Environment.NewLine, lines) + Environment.NewLine);
                added++;
            }
            catch (Exception ex) when (ex is InvalidDataException or FormatException) { invalid++; }
        }
        var scripts = NativeScripts.Read().ToList();
        var restored = (doc["Scripts"]?.Deserialize<SavedScript[]>() ?? []).Where(s => scripts.All(x => x.Id != s.Id)).ToArray();
        if (restored.Length > 0) NativeScripts.Save(scripts.Concat(restored).ToArray());
        Box(action, $"Przywrócono profili: {added}. Pominięto istniejących: {present}, nieprawidłowych: {invalid}.\r\nSkrypty: {restored.Length}. Sekrety lokalne: {secrets}.");
    }

    static bool Create(string path, string text)
    {
        if (File.Exists(path)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var w = new StreamWriter(new FileStream(path, FileMode.CreateNew));
        w.Write(text);
        return true;
    }

    static void RemoteDetails(string action, Profile p)
    {
        using var d = new Dialog(action, p.Group + " / " + p.Name);
        var id = d.Field("RustDesk ID", p.RustId);
        var url = d.Field("BravebexDesk URL", p.BravebexUrl);
        if (!d.Ask()) return;
        string rust = id.Text.Trim(), web = url.Text.Trim();
        if (!Regex.IsMatch(rust, "^[A-Za-z0-9_-]{0,128}$") || web.Length > 0 && !Web(web)) throw new InvalidDataException("Nieprawidłowy RustDesk ID lub adres BravebexDesk.");
        var lines = File.ReadAllLines(p.Id).Where(l => !Regex.IsMatch(l, "^(RustDesk ID|BravebexDesk URL):", RegexOptions.IgnoreCase))
            .Concat(["RustDesk ID: " + rust, "BravebexDesk URL: " + web]);
        WindowsSecrets.Text(p.Id, string.Join(Environment.NewLine, lines) + Environment.NewLine);
    }

    static bool Web(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme is "http" or "https";

    static void Open(string url, string what)
    {
        if (!Web(url)) throw new InvalidOperationException("Brak adresu " + what + ".");
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
    }

    static void WinScp(Profile p)
    {
        var psi = new ProcessStartInfo("WinSCP.exe") { UseShellExecute = false };
        psi.ArgumentList.Add($"sftp://{p.User}@{Catalog.Bracket(p.Host)}:{p.Port}/");
        if (p.Mode == "Key") psi.ArgumentList.Add("/privatekey=" + WindowsSecrets.LocalKeyPath(WindowsSecrets.PublicKey(p)));
        Process.Start(psi)?.Dispose();
    }
}

// One simple window: a note, labelled fields, OK / Anuluj.
sealed class Dialog : Form
{
    readonly FlowLayoutPanel body = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(10) };

    public Dialog(string action, string note)
    {
        Text = Engine.Title(action);
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false; TopMost = true; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        body.Controls.Add(new Label { Text = note, AutoSize = true, MaximumSize = new Size(480, 0) });
        Controls.Add(body);
    }

    public TextBox Field(string label, string value = "", bool secret = false)
    {
        body.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 10, 3, 0) });
        var box = new TextBox { Width = 480, Text = value, UseSystemPasswordChar = secret };
        body.Controls.Add(box);
        return box;
    }

    public CheckBox Check(string label, bool value)
    {
        var box = new CheckBox { Text = label, Checked = value, AutoSize = true, Margin = new Padding(3, 10, 3, 0) };
        body.Controls.Add(box);
        return box;
    }

    public bool Ask()
    {
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Width = 480, Height = 40, Margin = new Padding(3, 12, 3, 0) };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok); body.Controls.Add(buttons);
        AcceptButton = ok; CancelButton = cancel;
        return ShowDialog() == DialogResult.OK;
    }
}
