using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;

namespace InfraPilot.Tests;

// The main form with the older edition's engine stand-in behind Bridge. The engine's windows belong to another process
// and are answered as a user would: xdotool focuses the window, types into its fields (Tab between them), presses Enter.
public abstract class WithEngine : Isolated
{
    protected const string Pw = "Haslo-kopii-1";
    internal Window W = null!;
    internal Bridge Bridge => W.Get<Bridge>("bridge");
    protected string[] Logged => File.Exists(Path.Combine(Root, "launches.log")) ? File.ReadAllLines(Path.Combine(Root, "launches.log")) : [];
    protected static string[] Backups => Directory.GetFiles(Path.Combine(Program.BasePath, "Backups"), "*.ipbackup").OrderBy(File.GetLastWriteTimeUtc).ToArray();
    protected void Launched(params Func<string, bool>[] lines) => Ui.Until(() => lines.All(Logged.Any));

    protected void Open()
    {
        Environment.CurrentDirectory = Path.Combine(Environment.GetEnvironmentVariable("IP_REPO")!, "stubs", "windows"); // xunit moved it to bin
        Environment.SetEnvironmentVariable("IP_STUB_LOG", Path.Combine(Root, "launches.log"));
        W = new Window();
        Ui.Run(() => W.Get<System.Windows.Forms.Timer>("backupTimer").Stop()); // the tests call its CheckBackup themselves
    }

    // Starts a registered action, answers what it opens, waits for the status line (a reload may replace it soon) and an idle bridge.
    protected void Run(string key, Action answer, string status = "Zakończono obsługę polecenia")
    {
        var label = W.Get<ToolStripStatusLabel>("status");
        var shown = false;
        EventHandler seen = (_, _) => shown |= label.Text.StartsWith(status);
        Ui.Run(() => { label.TextChanged += seen; Ui.Call(W.Form, "RunAction", key); });
        answer();
        Ui.Until(() => !Bridge.Busy && (shown || W.Status.StartsWith(status)), 60);
        Ui.Run(() => label.TextChanged -= seen);
    }

    // Answers the engine's window named after `action`: "Escape" closes it; otherwise each text goes into the next
    // field (an empty text keeps the field, " " ticks a check box), then Enter. Mono may still rebuild a window just shown: settle, retry.
    protected static void Answer(string action, params string[] texts)
    {
        string[] find = ["search", "--onlyvisible", "--name", "starsza wersja.*" + action + "$"];
        string window;
        for (var tries = 0; ; tries++)
        {
            window = Xdo(["search", "--sync", .. find.Skip(1)]).Split('\n')[0];
            Thread.Sleep(300);
            try { Xdo(["windowfocus", "--sync", window]); break; }
            catch (IOException) when (tries < 3) { }
        }
        if (texts is ["Escape"]) Xdo(["key", "Escape"]);
        else
        {
            for (var i = 0; i < texts.Length; i++)
            {
                if (i > 0) Xdo(["key", "Tab"]);
                if (texts[i].Length > 0) Xdo(["type", "--delay", "5", texts[i]]);
            }
            Xdo(["key", "Return"]);
        }
        for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; Thread.Sleep(100))
            try { if (!Xdo(find).Split('\n').Contains(window)) return; } catch (IOException) { return; }
    }

    static string Xdo(string[] args)
    {
        var psi = new ProcessStartInfo("xdotool") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(30000)) { p.Kill(); throw new TimeoutException("xdotool " + string.Join(" ", args)); }
        return p.ExitCode == 0 ? output.Result.Trim() : throw new IOException("xdotool " + p.ExitCode);
    }

    public override void Dispose()
    {
        W?.Dispose();
        base.Dispose();
    }
}

public class BackupJobs : WithEngine
{
    [Fact]
    public void Backup_by_mail_automatic_and_to_the_target()
    {
        Host("srv", "Name: SSH - Biuro - 127.0.0.1:2222 - admin", "Label: Serwer", "Group: Biuro", "Mode: Password", "Host: 127.0.0.1", "Port: 2222", "User: admin");
        var target = Directory.CreateDirectory(Path.Combine(Root, "nas")).FullName;
        Open();
        Run("Cel backupu", () => Answer("Cel backupu", target));
        var texts = new List<string>();
        Ui.On("", Ui.Press("OK", texts));
        Run("Backup", () => Answer("Szyfrowanie kopii", Pw, Pw), "Kopia gotowa");
        Ui.Until(() => texts.Count == 1);
        var first = Path.GetFileName(Backups.Single());
        Assert.Equal("Kopia gotowa: " + first, W.Status);
        Assert.Equal(File.ReadAllText(Backups[0]), File.ReadAllText(Path.Combine(target, first)));
        Ui.Wait(() => (Task)Ui.Call(W.Form, "CheckBackup")!);
        Assert.Equal($"Lokalny OK: {first} | wpisy: 1 | zewnętrzny OK (SHA256)", Ui.Run(() => W.Get<ToolStripStatusLabel>("backupStatus").Text));
        Assert.Equal("Zapisano zaszyfrowaną kopię lokalną. Sprawdź raport celu sieciowego.", texts[0]);

        Ui.On("", Ui.Press("OK", texts)); Ui.On("", Ui.Press("OK", texts));
        Run("Backup e-mail", () => { }, "Kopia gotowa");
        Ui.Until(() => texts.Count == 3);
        var mailed = Backups[1];
        Assert.Equal("Dołącz zaznaczony plik. Wiadomość nie została wysłana.", texts[1]);
        Launched(l => l.StartsWith("xdg-open mailto:?subject=InfraPilot%20%E2%80%93%20zaszyfrowana%20kopia%20katalogu&body=") && l.EndsWith(Uri.EscapeDataString(Path.GetFileName(mailed))),
            l => l == "explorer.exe /select," + mailed);

        W.Action("Ulubione");
        typeof(MainForm).GetField("lastChange", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(W.Form, DateTime.UtcNow.AddMinutes(-2));
        Ui.Wait(() => (Task)Ui.Call(W.Form, "CheckBackup")!);
        Ui.Wait(() => (Task)Ui.Call(W.Form, "CheckBackup")!);
        Assert.Equal(3, Backups.Length);
        Assert.Equal($"Lokalny OK: {Path.GetFileName(Backups[2])} | wpisy: 1 | zewnętrzny OK (SHA256)", Ui.Run(() => W.Get<ToolStripStatusLabel>("backupStatus").Text));
        Assert.Equal(2, Directory.GetFiles(target).Length);
    }
}

public class RestoreJob : WithEngine
{
    [Fact]
    public void Restore_into_an_emptied_catalogue()
    {
        var key = Path.Combine(Root, "id");
        Process.Start(new ProcessStartInfo("ssh-keygen", $"-q -t ed25519 -N haslo-klucza -C k -f {key}") { UseShellExecute = false })!.WaitForExit();
        var pub = WindowsSecrets.NormalizeKey(File.ReadAllText(key + ".pub"));
        Directory.CreateDirectory(Path.GetDirectoryName(WindowsSecrets.LocalKeyPath(pub))!);
        File.Copy(key, WindowsSecrets.LocalKeyPath(pub));
        Host("key", "Name: SSH - Biuro - 127.0.0.1:2222 - root", "Label: Serwer", "Group: Biuro", "Device: Linux", "Mode: Key", "Host: 127.0.0.1", "Port: 2222",
            "User: root", "Public key: " + key + ".pub", "Key storage: Local", "Favorite: yes", "Beszel URL: https://127.0.0.1:8090/system/abc1");
        var path = Host("rdp", "Name: RDP - Dom - 10.0.0.5:3389 - jan", "Label: Laptop", "Group: Dom", "Device: Computer", "Mode: RDP", "Host: 10.0.0.5", "Port: 3389",
            "User: jan", "Description: biuro", "Location: pokój 2", "Credential storage: Local", "RustDesk ID: 123456789", "BravebexDesk URL: https://127.0.0.1:8443/peer/1");
        var rdp = Catalog.Parse(path, File.ReadAllLines(path))!;
        Directory.CreateDirectory(Path.GetDirectoryName(WindowsSecrets.LocalPasswordPath(rdp))!);
        WindowsSecrets.Text(WindowsSecrets.LocalPasswordPath(rdp), WindowsSecrets.EncryptHex("tajne-rdp"));
        var scripts = new[] { new SavedScript(Guid.NewGuid().ToString("N"), "Aktualizacja", "apt", "apt update\n") };
        NativeScripts.Save(scripts);
        Open();
        Run("Szyfrowanie kopii", () => Answer("Szyfrowanie kopii", Pw, Pw, " "));
        var texts = new List<string>();
        Ui.On("", Ui.Press("OK", texts));
        Run("Backup", () => { }, "Kopia gotowa");
        Ui.Until(() => texts.Count == 1);
        Profile[] Same(Profile[] all) => all.Select(p => p with { Id = "", PublicKey = "" }).ToArray();
        var before = Same(W.Profiles);

        foreach (var d in new[] { "Hosts", "Keys", "Credentials" }) Directory.Delete(Path.Combine(Program.BasePath, d), true);
        File.Delete(Path.Combine(Program.BasePath, "script-library.dpapi"));
        W.Reload();
        Assert.Empty(W.Profiles);
        Run("Przywróć", () => { Answer("Przywroc katalog", "", Pw); Answer("Przywroc katalog"); }, "Zapisane profile: 2");
        Assert.Equal(before, Same(W.Profiles));
        Assert.Equal(pub, WindowsSecrets.PublicKey(W.Profiles.Single(p => p.Mode == "Key")));
        Assert.Equal(File.ReadAllText(key), File.ReadAllText(WindowsSecrets.LocalKeyPath(pub)));
        Assert.Equal("tajne-rdp", WindowsSecrets.ReadHex(WindowsSecrets.LocalPasswordPath(W.Profiles.Single(p => p.Mode == "RDP"))));
        Assert.Equal(scripts, NativeScripts.Read());
    }
}

public class SwitchConfigJob : WithEngine
{
    [Fact]
    public void Switch_configuration_saved_shown_and_compared()
    {
        Host("sw", "Name: SSH - Biuro - 127.0.0.2:22 - admin", "Label: Switch", "Group: Biuro", "Device: Switch", "Mode: Password", "Host: 127.0.0.2", "Port: 22", "User: admin");
        Open();
        Run("Szyfrowanie kopii", () => Answer("Szyfrowanie kopii", Pw, Pw));
        foreach (var config in new[] { "hostname sw1\nvlan 10", "hostname sw1\nvlan 20" })
        {
            Ui.On("Sprawdź konfigurację", f => { Ui.All<TextBox>(f).Single().Text = config; Ui.All<Button>(f).Single().PerformClick(); });
            Ui.On("Backup switcha", Ui.Press("OK"));
            W.Action("Backup konfiguracji switcha");
        }
        var saved = Directory.GetFiles(Path.Combine(Program.BasePath, "SwitchConfigs"), "*.ipcfg", SearchOption.AllDirectories).OrderBy(x => x).ToArray();
        Assert.Equal(2, saved.Length);
        string[] Shown(string files)
        {
            string[] texts = [];
            Ui.On("Wybierz jedną kopię lub dwie", Ui.File(files));
            Ui.On("Historia konfiguracji – Switch", f => { texts = Ui.All<TextBox>(f).Select(t => t.Text.Replace("\r\n", "\n")).OrderBy(t => t).ToArray(); f.Close(); });
            W.Action("Historia konfiguracji switcha");
            return texts;
        }
        Assert.Equal(["hostname sw1\nvlan 20"], Shown(saved[1]));
        Assert.Equal(["hostname sw1\nvlan 10", "hostname sw1\nvlan 20"], Shown(string.Join(" ", saved.Select(f => "\"" + Path.GetFileName(f) + "\""))));
    }
}

public class LegacyActions : WithEngine
{
    [Fact]
    public void Every_legacy_action_reaches_the_engine_and_ends_with_its_reply()
    {
        var srv = Host("srv", "Name: SSH - Biuro - 127.0.0.1:2222 - admin", "Label: Serwer", "Group: Biuro", "Device: Linux", "Mode: Password",
            "Host: 127.0.0.1", "Port: 2222", "User: admin", "Beszel URL: https://127.0.0.1:8090/system/abc1");
        Open();
        foreach (var (key, action) in new[] { ("Dodaj SSH (PowerShell)", "add-key"), ("Dodaj grupowo", "Dodaj grupowo"), ("Import RustDesk", "Import RustDesk"),
            ("Pomoc F1", "Pomoc / F1"), ("WinSCP opcje", "WinSCP ustawienia"), ("SSH Agent", "SSH Agent"), ("Diagnostyka", "Diagnostyka"),
            ("Historia", "Historia"), ("Instalacja", "Instalacja") })
            Run(key, () => Answer(action));
        foreach (var (key, action) in new[] { ("Szyfrowanie kopii", "Szyfrowanie kopii"), ("Cel backupu", "Cel backupu"), ("Przywróć", "Przywroc katalog") })
            Run(key, () => Answer(action, "Escape"));
        Assert.False(NativeBackup.Configured);

        Run("Konto CLI", () => Answer("Konto CLI", ""));
        Run("Zaloguj CLI", () => Answer("vault-login", "admin@jalleno.pl", "Tajne-Haslo-1"));
        Assert.True(Bridge.Unlocked);
        Task<string>? state = null;
        Ui.Wait(() => state = W.Get<NativeVault>("vault").Status(CancellationToken.None));
        Assert.Equal("locked", state!.Result);

        Run("RustDesk ustawienia", () => Answer("remote-details", "123456789", "https://127.0.0.1:8443/peer/123456789"), "Zapisane profile: 1");
        Run("Odśwież RustDesk", () => { });
        Assert.Equal("RustDesk ID: 123456789 | BravebexDesk: https://127.0.0.1:8443/peer/123456789", W.Get<Dictionary<string, string>>("rustInfo")[srv]);
        Run("Otwórz BravebexDesk", () => { });
        Run("Otwórz monitoring", () => { });
        Run("WinSCP / SFTP", () => { });
        Launched(l => l == "xdg-open https://127.0.0.1:8443/peer/123456789", l => l == "xdg-open https://127.0.0.1:8090/system/abc1", l => l == "WinSCP.exe sftp://admin@127.0.0.1:2222/");
        var texts = new List<string>();
        Ui.On("InfraPilot", Ui.Press("OK", texts));
        Run("Beszel", () => { }, "Błąd modułu zgodności. InvalidOperationException");
        Assert.Equal("Brak adresu huba Beszel (Status Beszel).", texts.Single());
    }

    [Fact]
    public void Busy_and_deployment_guards_and_stop()
    {
        Host("srv", "Name: SSH - Biuro - 127.0.0.1:2222 - admin", "Label: Serwer", "Group: Biuro", "Mode: Password", "Host: 127.0.0.1", "Port: 2222", "User: admin");
        Open();
        Run("Konto CLI", () => Answer("Konto CLI", ""));
        Run("Zaloguj CLI", () => Answer("vault-login", "admin@jalleno.pl", "Tajne-Haslo-1"));
        Ui.On("InfraPilot", Ui.Press("Yes"));
        Run("Zatrzymaj operacje pomocnicze", () => { }, "Operacje pomocnicze zatrzymane");
        Assert.Null(JsonNode.Parse(File.ReadAllText(Path.Combine(Program.BasePath, "VaultCLI", "data.json")))!["session"]); // the engine locked the session it opened

        var texts = new List<string>();
        Ui.On("InfraPilot", f => { Ui.All<TextBox>(f).Single().Text = "Tajne-Haslo-1"; f.AcceptButton.PerformClick(); });
        W.Action("Odblokuj sejf");
        var vault = W.Get<NativeVault>("vault");
        Assert.True(vault.Unlocked);
        Ui.On("InfraPilot", Ui.Press("OK", texts));
        Run("Pomoc F1", () => { Ui.Run(() => Ui.Call(W.Form, "RunAction", "Historia")); Answer("Pomoc / F1"); });
        Assert.Equal("Trwa: Pomoc / F1. Dokończ widoczne okno lub wybierz Narzędzia → Zatrzymaj operacje pomocnicze.", texts.Single());
        Assert.True(Bridge.Unlocked); // from the vault session it borrowed

        var deployment = Path.Combine(Ui.Field<string>(Bridge, "dir"), "deployment.active");
        File.WriteAllText(deployment, "");
        Ui.On("InfraPilot", Ui.Press("OK", texts)); Ui.On("InfraPilot", Ui.Press("OK", texts));
        W.Action("Dodaj grupowo");
        W.Action("Zatrzymaj operacje pomocnicze");
        Assert.Equal(["Wdrażanie SSH jeszcze trwa. Zakończ operację w jej terminalu. Zwykła sesja SSH nie blokuje dodawania.",
            "Trwa wdrażanie SSH. Zakończ je w jego terminalu; nie przerywaj zmiany polityki."], texts.Skip(1));
        File.Delete(deployment);

        Ui.On("InfraPilot", Ui.Press("Yes"));
        Run("Zatrzymaj operacje pomocnicze", () => { }, "Operacje pomocnicze zatrzymane. Możesz ponownie korzystać z programu.");
        Assert.False(Bridge.Running);
        Assert.False(Bridge.Unlocked);
        Assert.Equal("", vault.Session);
    }
}
