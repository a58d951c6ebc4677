using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;

namespace InfraPilot;

// The programs the app starts: Windows OpenSSH from System32\OpenSSH, the desktop clients by their executable names.
static class NativeClients
{
    const int Tail = 256 * 1024;
    static string Windows(params string[] parts) => Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", .. parts]);
    static string OpenSsh(string exe) => Windows("OpenSSH", exe);
    static bool Local(Profile p) => p.KeyStorage.Equals("Local", StringComparison.OrdinalIgnoreCase);
    static string Target(Profile p) => p.User + "@" + p.Host;

    static void Start(string program, params string[] args)
    {
        var psi = new ProcessStartInfo(program) { UseShellExecute = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        Process.Start(psi)?.Dispose();
    }

    internal static bool NeedsLegacy(Profile p) => p.Mode is "Password" or "RDP" && p.CredentialStorage is "Local" or "Vault";

    internal static void Connect(Profile p, bool manual = false)
    {
        var address = Catalog.Bracket(p.Host) + ":" + p.Port;
        switch (p.Mode)
        {
            case "Key": Terminal(p, null, false); break;
            case "Password": Start("putty.exe", "-ssh", "-P", p.Port.ToString(), Target(p)); break;
            case "RDP": Start("mstsc.exe", manual ? ["/v:" + address, "/prompt"] : ["/v:" + address]); break;
            case "VNC": Start("vncviewer.exe", Catalog.Bracket(p.Host) + "::" + p.Port); break;
            case "RustDesk": Start("rustdesk.exe", "--connect", p.RustId.Length > 0 ? p.RustId : p.Host); break;
            case "WinBox": Start("winbox.exe", p.User.Length > 0 ? [address, p.User] : [address]); break;
            case "HTTP" or "HTTPS": Start(p.WebUrl); break;
            default: throw new InvalidOperationException("Nieobsługiwany tryb połączenia: " + p.Mode);
        }
    }

    internal static void OpenTerminal(Profile p, string command) => Terminal(p, command, false);
    internal static void OpenSshTab(Profile p) => Terminal(p, null, true);

    // Windows Terminal (a new window, or a tab of the last one) running ssh.exe; the user verifies host keys here.
    static void Terminal(Profile p, string? command, bool tab)
    {
        List<string> ssh = [OpenSsh("ssh.exe"), "-p", p.Port.ToString(), "-o", "IdentitiesOnly=yes", .. Local(p) ? new[] { "-o", "IdentityAgent=none" } : [], "-i", SftpIdentity(p)];
        if (command is not null) ssh.Add("-t");
        ssh.Add(Target(p));
        if (command is not null) ssh.Add(command);
        // wt.exe reads ';' as its own command separator unless escaped.
        Start("wt.exe", ["-w", tab ? "0" : "new", "new-tab", "--title", p.Name.Replace(";", "\\;"), .. ssh.Select(a => a.Replace(";", "\\;"))]);
    }

    internal static string SftpIdentity(Profile p)
    {
        if (p.Mode != "Key") throw new InvalidOperationException("Wymagany profil SSH z kluczem.");
        var pub = WindowsSecrets.PublicKey(p);
        return Local(p) ? WindowsSecrets.LocalKeyPath(pub) : p.PublicKey;
    }

    // The options of FileExplorer.ScpCommand, without the port (ssh -p, sftp -P).
    internal static string[] Batch(Profile p) => ["-F", "none", "-o", "BatchMode=yes", "-o", "StrictHostKeyChecking=yes", "-o", "IdentitiesOnly=yes",
        "-o", "PasswordAuthentication=no", "-o", "KbdInteractiveAuthentication=no", "-o", "ForwardAgent=no",
        .. Local(p) ? new[] { "-o", "IdentityAgent=none" } : [], "-i", SftpIdentity(p)];

    internal static string[] SftpSubsystemArgs(Profile p) => ["-p", p.Port.ToString(), .. Batch(p), "-s", Target(p), "sftp"];

    internal static async Task EnsureAgent(Profile p, CancellationToken ct)
    {
        var pub = WindowsSecrets.PublicKey(p);
        if (Local(p))
        {
            if (!File.Exists(WindowsSecrets.LocalKeyPath(pub))) throw new FileNotFoundException("Brak lokalnego klucza profilu " + p.Name + ".");
            return;
        }
        var listing = await AgentListing(ct);
        if (!NativeOnboarding.AgentContains(listing, pub))
            throw new InvalidOperationException("Bitwarden SSH Agent nie udostępnia klucza profilu " + p.Name + ".");
    }

    internal static async Task<string> AgentListing(CancellationToken ct)
    {
        var (code, output, error) = await Run(Tool("ssh-add.exe", "-L"), null, ct);
        if (code != 0) throw new IOException("Bitwarden SSH Agent: " + (error + output).Trim());
        return output;
    }

    internal static async Task<(int Code, string Output)> Remote(Profile p, string command, byte[]? stdin, CancellationToken ct)
    {
        var (code, output, error) = await Run(Tool("ssh.exe", ["-p", p.Port.ToString(), .. Batch(p), "-T", Target(p), command]), stdin, ct);
        return (code, Last(output) + Last(error));
    }

    static string Last(string text) => text.Length > Tail ? text[^Tail..] : text;

    internal static async Task SftpBatch(Profile p, string[] commands, CancellationToken ct, int seconds = 120)
    {
        var psi = Tool("sftp.exe", ["-P", p.Port.ToString(), .. Batch(p), "-b", "-", p.User + "@" + Catalog.Bracket(p.Host)]);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(seconds));
        int code; string error;
        try { (code, _, error) = await Run(psi, Encoding.UTF8.GetBytes(string.Join("\n", commands) + "\n"), limit.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException("SFTP: przekroczono limit " + seconds + " s."); }
        if (code != 0) throw new IOException("SFTP: kod " + code + ". " + error.Trim());
    }

    internal static ProcessStartInfo Tool(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(OpenSsh(exe));
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    // Runs a console program without a window; stdin gets `input` and is closed; the process dies with `ct`.
    static async Task<(int Code, string Output, string Error)> Run(ProcessStartInfo psi, byte[]? input, CancellationToken ct)
    {
        psi.UseShellExecute = false; psi.CreateNoWindow = true;
        psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = psi.StandardErrorEncoding = new UTF8Encoding(false);
        using var process = Process.Start(psi) ?? throw new IOException("Nie uruchomiono " + Path.GetFileName(psi.FileName) + ".");
        try
        {
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            try
            {
                if (input is not null) await process.StandardInput.BaseStream.WriteAsync(input, 0, input.Length, ct);
                process.StandardInput.Close();
            }
            catch (IOException) { }
            await process.WaitForExitAsync(ct);
            return (process.ExitCode, await output, await error);
        }
        finally { try { if (!process.HasExited) process.Kill(); } catch (Exception) { } }
    }

    internal static async Task<string> ReadConfiguration(Profile p, string command, CancellationToken ct)
    {
        var (code, output) = await Remote(p, command, null, ct);
        if (code != 0) throw new IOException("CLI " + command + ": kod " + code + ". " + output.Trim());
        return output;
    }

    internal static async Task<Profile> ResolveSynologyRoot(Profile p, string recordsPath, CancellationToken ct)
    {
        var (profiles, _) = await Catalog.LoadAsync(recordsPath, ct);
        var root = profiles.Where(x => x.Mode == "Key" && x.User == "root" && x.Platform == "Synology DSM" && x.Port == p.Port
                && x.Host.Equals(p.Host, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Group != p.Group).FirstOrDefault()
            ?? throw new InvalidOperationException("Brak profilu klucza root dla " + p.Host + ". Użyj Wdróż klucz NAS.");
        await EnsureAgent(root, ct);
        return root;
    }

    internal static async Task Sftp(Profile p, CancellationToken ct)
    {
        await SftpBatch(p, ["pwd"], ct, 30);
        Start("WinSCP.exe", "sftp://" + Uri.EscapeDataString(p.User) + "@" + Catalog.Bracket(p.Host) + ":" + p.Port + "/");
    }

    // An unencrypted OpenSSH ED25519 private key whose public half (stored in its header) is the profile's.
    internal static Task<string> ReadPrivateForProfile(Profile p, string file, CancellationToken ct) => Task.Run(() =>
    {
        var pub = WindowsSecrets.PublicKey(p);
        if (new FileInfo(file).Length > 65536) throw new InvalidDataException("Plik klucza za duży.");
        var text = File.ReadAllText(file);
        var lines = text.Split('\n').Select(x => x.Trim()).ToArray();
        if (!lines.Contains("-----BEGIN OPENSSH PRIVATE KEY-----")) throw new InvalidDataException("Wymagany klucz prywatny OpenSSH.");
        var data = Convert.FromBase64String(string.Concat(lines.Where(x => x.Length > 0 && !x.StartsWith("-----"))));
        int i = 15;
        byte[] Field() { if (i + 4 > data.Length) throw new InvalidDataException("Uszkodzony klucz."); int n = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(i, 4)); i += 4; if (n < 0 || n > data.Length - i) throw new InvalidDataException("Uszkodzony klucz."); var b = data.AsSpan(i, n).ToArray(); i += n; return b; }
        if (data.Length < 30 || !data.AsSpan(0, 15).SequenceEqual(Encoding.ASCII.GetBytes("openssh-key-v1\0"))) throw new InvalidDataException("Wymagany klucz prywatny OpenSSH.");
        if (Encoding.ASCII.GetString(Field()) != "none") throw new InvalidDataException("Klucz jest chroniony hasłem. Zdejmij hasło (ssh-keygen -p) w kopii i ponów.");
        Field(); Field();
        if (i + 4 > data.Length || BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(i, 4)) != 1) throw new InvalidDataException("Wymagany jeden klucz w pliku."); i += 4;
        if (WindowsSecrets.NormalizeKey("ssh-ed25519 " + Convert.ToBase64String(Field())) != pub) throw new InvalidDataException("Klucz nie odpowiada profilowi.");
        return text;
    }, ct);

    internal static void OpenBitwardenDesktop() => Start("Bitwarden.exe");

    // The older PowerShell edition, visible: the engine's part after "# TKLM_POWERSHELL", as Bridge starts it.
    internal static void Legacy()
    {
        var engine = Path.Combine(AppContext.BaseDirectory, "Compatibility", Program.Edition + ".ps1");
        if (!File.Exists(engine)) throw new FileNotFoundException("Brak starszej wersji programu. Ponów instalację.");
        var host = @"$t=[IO.File]::ReadAllText($env:TKLM_SELF); $p=[regex]::Split($t,'(?m)^# TKLM_POWERSHELL\r?$'); & ([scriptblock]::Create($p[1]))";
        var psi = new ProcessStartInfo(Windows("WindowsPowerShell", "v1.0", "powershell.exe")) { UseShellExecute = false };
        foreach (var a in new[] { "-NoLogo", "-NoProfile", "-STA", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(host)) }) psi.ArgumentList.Add(a);
        psi.Environment["TKLM_SELF"] = engine;
        Process.Start(psi)?.Dispose();
    }
}
