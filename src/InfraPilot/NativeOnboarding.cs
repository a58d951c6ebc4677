using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace InfraPilot;

// Keys on servers: a new ED25519 key installed over a password login and tested, the SSH password policy, key removal.
static class NativeOnboarding
{
    const int Rollback = 60; // seconds until an unconfirmed password-policy change undoes itself on the host
    static string Hosts => Path.Combine(Program.BasePath, "Hosts");

    // ssh-keygen.exe; an encrypted key gets the passphrase through askpass (never its command line).
    internal static async Task<(string Pub, string Priv)> Generate(bool encrypted, CancellationToken ct, string passphrase = "")
    {
        if (encrypted && passphrase.Length == 0) throw new InvalidDataException("Podaj hasło klucza.");
        var file = Path.Combine(Path.GetTempPath(), "InfraPilot-" + Guid.NewGuid().ToString("N"));
        try
        {
            var (code, output) = await Run("ssh-keygen.exe", ["-q", "-t", "ed25519", "-C", "InfraPilot", "-f", file, .. encrypted ? [] : new[] { "-N", "" }], encrypted ? passphrase : null, null, null, ct);
            if (code != 0) throw new IOException("ssh-keygen: kod " + code + ". " + output.Trim());
            return (WindowsSecrets.NormalizeKey(File.ReadAllText(file + ".pub")), File.ReadAllText(file));
        }
        finally { File.Delete(file); File.Delete(file + ".pub"); }
    }

    internal static string Fp(string pub) => "SHA256:" + Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(pub.Split(' ')[1]))).TrimEnd('=');

    internal static bool AgentContains(string listing, string pub)
    {
        pub = WindowsSecrets.NormalizeKey(pub);
        return listing.Split('\n').Any(line => { try { return WindowsSecrets.NormalizeKey(line) == pub; } catch (Exception) { return false; } });
    }

    internal static string Resource(string name)
    {
        using var stream = typeof(NativeOnboarding).Assembly.GetManifestResourceStream("InfraPilot.Assets." + name) ?? throw new FileNotFoundException("Brak zasobu " + name + ".");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd().Replace("\r\n", "\n");
    }

    // A Linux root key profile: the key installed for root over a password login of keyUser (then su, sudo or already root), tested by a key login, saved.
    internal static async Task<Profile> Deploy(Form owner, NativeVault vault, Profile candidate, string keyUser, string rootMethod, string keyStorage, bool manual, CancellationToken ct, string? password = null, string operationId = "")
    {
        var wrap = rootMethod switch { "su" => "su - root -c ", "sudo" => "sudo -i sh -c ", "root" => "sh -c ", _ => throw new InvalidDataException("Nieznana metoda przejścia na root.") };
        var (keyed, passphrase) = await NewKey(owner, vault, candidate, keyStorage, ct);
        SshDiagnostics.Write(operationId, "onboarding.key", keyStorage);
        password ??= Ask(owner, "Hasło SSH konta " + keyUser + "@" + candidate.Host);
        var elevate = rootMethod == "su" ? Ask(owner, "Hasło root (su) na " + candidate.Host) : rootMethod == "sudo" ? password : null;
        await Install(keyed, passphrase, keyUser, password, wrap, elevate, operationId, ct);
        return NativeCatalog.SaveKey(Hosts, candidate, keyed.PublicKey, keyStorage, WindowsSecrets.Endpoint(candidate));
    }

    // QNAP: a key for the profile's own account (the profile becomes a key profile); Synology: a root key through sudo -i, saved as a separate profile.
    internal static async Task<Profile> DeployNas(Form owner, NativeVault vault, Profile p, string storage, CancellationToken ct)
    {
        var root = p.Platform == "Synology DSM";
        if (!(root ? SshPlatform.CanInstallRootKey(p, true) : SshPlatform.CanInstallKey(p))) throw new InvalidOperationException("Ten profil nie przyjmuje klucza NAS.");
        var password = p.CredentialStorage == "Local" ? WindowsSecrets.ReadHex(WindowsSecrets.LocalPasswordPath(p))
            : p.CredentialStorage == "Vault" && vault.Unlocked ? await vault.Password(p, ct) : "";
        if (password.Length == 0) password = Ask(owner, "Hasło SSH konta " + p.User + "@" + p.Host);
        var (keyed, passphrase) = await NewKey(owner, vault, root ? p with { Mode = "Key", User = "root", Name = p.Name + " (root)" } : p, storage, ct);
        await Install(keyed, passphrase, p.User, password, root ? "sudo -i sh -c " : "sh -c ", root ? password : null, "", ct);
        var name = WindowsSecrets.Endpoint(keyed);
        return root ? NativeCatalog.SaveKey(Hosts, keyed, keyed.PublicKey, storage, name) : NativeCatalog.PromoteNasKey(Hosts, p, keyed.PublicKey, storage, name);
    }

    // Vault: the Bitwarden item (its agent offers it); Local: an encrypted key file; Manual: an existing public key the user's agent holds.
    static async Task<(Profile Keyed, string? Passphrase)> NewKey(Form owner, NativeVault vault, Profile p, string storage, CancellationToken ct)
    {
        if (storage == "Manual")
        {
            using var dialog = new OpenFileDialog { Title = "Klucz publiczny ED25519", Filter = "Klucz publiczny (*.pub)|*.pub" };
            if (dialog.ShowDialog(owner) != DialogResult.OK) throw new OperationCanceledException();
            WindowsSecrets.NormalizeKey(File.ReadAllText(dialog.FileName));
            return (p with { Mode = "Key", PublicKey = dialog.FileName, KeyStorage = storage }, null);
        }
        string pub;
        string? passphrase = null;
        if (storage == "Vault") pub = await vault.GetOrCreateKey(WindowsSecrets.Endpoint(p), ct);
        else if (storage == "Local")
        {
            passphrase = Ask(owner, "Hasło nowego klucza lokalnego");
            if (Ask(owner, "Powtórz hasło klucza") != passphrase) throw new InvalidDataException("Hasła klucza różnią się.");
            var key = await Generate(true, ct, passphrase);
            pub = key.Pub;
            var file = WindowsSecrets.LocalKeyPath(pub);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, key.Priv);
            Private(file, false);
        }
        else throw new InvalidDataException("Nieznany magazyn klucza.");
        Directory.CreateDirectory(Program.SshDir);
        var path = Path.Combine(Program.SshDir, "InfraPilot-" + WindowsSecrets.Hash(pub)[..16] + ".pub");
        File.WriteAllText(path, pub + " InfraPilot\n");
        return (p with { Mode = "Key", PublicKey = path, KeyStorage = storage }, passphrase);
    }

    // Appends the key to ~/.ssh/authorized_keys of whoever `wrap` makes run it (elevate answers su/sudo), then logs in with it.
    static async Task Install(Profile keyed, string? passphrase, string user, string password, string wrap, string? elevate, string operationId, CancellationToken ct)
    {
        var pub = WindowsSecrets.PublicKey(keyed);
        var script = "umask 077; mkdir -p ~/.ssh && touch ~/.ssh/authorized_keys && { grep -qF " + pub.Split(' ')[1] + " ~/.ssh/authorized_keys || echo " + pub + " InfraPilot >> ~/.ssh/authorized_keys; }";
        SshDiagnostics.Write(operationId, "onboarding.install", user + " " + wrap.Trim());
        var (code, output) = await Run("ssh.exe", ["-F", "none", "-p", keyed.Port.ToString(), "-o", "StrictHostKeyChecking=accept-new", "-o", "PubkeyAuthentication=no",
            "-o", "NumberOfPasswordPrompts=1", elevate is null ? "-T" : "-tt", user + "@" + keyed.Host, wrap + "'" + script + "'"], password, elevate, null, ct);
        if (code != 0) throw Failed(operationId, code == 255 ? "password_login" : "install", code, output,
            code == 255 ? "Logowanie hasłem " + user + "@" + keyed.Host + " nie powiodło się" : "Instalacja klucza (" + wrap.Trim() + ") nie powiodła się");
        SshDiagnostics.Write(operationId, "onboarding.key_test", keyed.User);
        (code, output) = await Key(keyed, passphrase, "true", null, ct);
        if (code != 0) throw Failed(operationId, "key_test", code, output, "Serwer nie przyjął logowania nowym kluczem (" + keyed.User + ")");
        SshDiagnostics.Write(operationId, "onboarding.key_test_ok");
    }

    static IOException Failed(string operationId, string step, int code, string output, string message)
    {
        SshDiagnostics.Write(operationId, "onboarding.failed", step + ": kod " + code);
        var last = output.Split('\n').Select(x => x.Trim()).LastOrDefault(x => x.Length > 0);
        return new IOException(message + " (kod " + code + ")" + (last is null ? "." : ": " + last));
    }

    // Password logins off/on through an sshd drop-in (ssh-password-policy.sh); a change undoes itself on the host unless confirmed.
    internal static async Task Policy(Form owner, Profile p, string mode, CancellationToken ct, string operationId = "")
    {
        if (p.Mode != "Key" || p.User != "root") throw new InvalidOperationException("Wybierz profil root z kluczem SSH.");
        var change = mode is "block" or "allow";
        if (change && MessageBox.Show(owner, (mode == "block" ? "Wyłączyć" : "Włączyć") + " logowanie hasłem SSH na " + p.Host + "?\r\nBez potwierdzenia zmiana wróci sama po " + Rollback + " s.",
                "Polityka SSH", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        var passphrase = Passphrase(owner, p);
        var state = await PolicyScript(p, passphrase, mode, operationId, ct);
        if (change)
        {
            var (code, _) = await Key(p, passphrase, "true", null, ct);
            if (code != 0) throw new IOException("Po zmianie logowanie kluczem nie działa (kod " + code + "). Zmiana wróci sama po " + Rollback + " s.");
            if (MessageBox.Show(owner, state + "\r\nLogowanie kluczem działa. Potwierdzić zmianę?", "Polityka SSH", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            state = await PolicyScript(p, passphrase, "confirm", operationId, ct);
        }
        MessageBox.Show(owner, state, "Polityka SSH");
    }

    static async Task<string> PolicyScript(Profile p, string? passphrase, string mode, string operationId, CancellationToken ct)
    {
        SshDiagnostics.Write(operationId, "policy." + mode, p.Host + ":" + p.Port);
        var (code, output) = await Key(p, passphrase, "sh -s " + mode + " " + Rollback, Resource("ssh-password-policy.sh"), ct);
        if (code == 0) return output.Trim();
        SshDiagnostics.Write(operationId, "policy.failed", mode + ": kod " + code);
        throw new IOException("Polityka SSH: kod " + code + ". " + output.Trim());
    }

    // "Wycofaj SSH": the profile's key leaves the account's authorized_keys, a new login with it must fail, the profile goes to the bin.
    internal static async Task Offboard(Form owner, Profile p)
    {
        try
        {
            if (MessageBox.Show(owner, "Usunąć klucz profilu " + p.Name + " z ~/.ssh/authorized_keys konta " + p.User + " na " + p.Host + "?\r\nDostęp tym kluczem ustanie, a profil trafi do kosza. Upewnij się, że masz inny dostęp.",
                    "Wycofaj SSH", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            var passphrase = Passphrase(owner, p);
            var blob = WindowsSecrets.PublicKey(p).Split(' ')[1];
            var (code, output) = await Key(p, passphrase, "f=~/.ssh/authorized_keys; { grep -vF " + blob + " $f || true; } > $f.infrapilot && cat $f.infrapilot > $f && rm $f.infrapilot", null, CancellationToken.None);
            if (code != 0) throw new IOException("Nie usunięto klucza (kod " + code + "). " + output.Trim());
            if ((await Key(p, passphrase, "true", null, CancellationToken.None)).Code == 0) throw new IOException("Serwer nadal przyjmuje klucz profilu. Sprawdź inne pliki kluczy konta.");
            NativeCatalog.Trash(Hosts, [p]);
            MessageBox.Show(owner, "Klucz usunięty z serwera. Profil przeniesiono do kosza (Cofnij usunięcie).", "Wycofaj SSH");
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { MessageBox.Show(owner, exception.Message, "Wycofaj SSH"); }
    }

    static string Ask(Form owner, string label) => NativeScripts.Ask(owner, label, "", true) is { Length: > 0 } value ? value : throw new OperationCanceledException();
    static string? Passphrase(Form owner, Profile p) => p.KeyStorage.Equals("Local", StringComparison.OrdinalIgnoreCase) ? Ask(owner, "Hasło klucza lokalnego: " + p.Name) : null;

    // A command over the profile's own key login, NativeClients' batch options; a Local key's passphrase goes through askpass.
    static Task<(int Code, string Output)> Key(Profile p, string? passphrase, string command, string? stdin, CancellationToken ct) =>
        Run("ssh.exe", [.. passphrase is null ? [] : new[] { "-o", "BatchMode=no" }, "-p", p.Port.ToString(), .. NativeClients.Batch(p), "-T", p.User + "@" + p.Host, command], passphrase, null, stdin, ct);

    // An OpenSSH tool. `secret` answers its own prompts (password, passphrase) through SSH_ASKPASS: a private script printing a
    // private file, both removed afterwards. `answer` goes to the first password prompt of the remote terminal (-tt: su, sudo)
    // once it shows (echo off); otherwise `stdin` is written and closed.
    static Task<(int Code, string Output)> Run(string exe, string[] args, string? secret, string? answer, string? stdin, CancellationToken ct) => WithSecret(secret, async file =>
    {
        var psi = NativeClients.Tool(exe, args);
        psi.UseShellExecute = false; psi.CreateNoWindow = true;
        psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.StandardInputEncoding = psi.StandardOutputEncoding = psi.StandardErrorEncoding = new UTF8Encoding(false);
        if (file is not null)
        {
            var script = Path.Combine(Path.GetDirectoryName(file)!, OperatingSystem.IsWindows() ? "askpass.cmd" : "askpass");
            File.WriteAllText(script, OperatingSystem.IsWindows() ? "@type \"" + file + "\"\r\n" : "#!/bin/sh\ncat '" + file + "'\n");
            Private(script, true);
            psi.Environment["SSH_ASKPASS"] = script;
            psi.Environment["SSH_ASKPASS_REQUIRE"] = "force";
        }
        using var process = Process.Start(psi) ?? throw new IOException("Nie uruchomiono " + exe + ".");
        using var stop = ct.Register(() => { try { process.Kill(); } catch (Exception) { } });
        var error = process.StandardError.ReadToEndAsync();
        var input = process.StandardInput;
        try { if (answer is null) { await input.WriteAsync(stdin ?? ""); input.Close(); } } catch (IOException) { }
        var output = new StringBuilder();
        var buffer = new char[4096];
        int n;
        while ((n = await process.StandardOutput.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            output.Append(buffer, 0, n);
            if (answer is null || !Regex.IsMatch(output.ToString(), @"(?i)(password|hasło)[^\n]*:\s*$")) continue;
            try { await input.WriteAsync(answer + "\n"); await input.FlushAsync(); } catch (IOException) { }
            answer = null;
        }
        process.WaitForExit();
        ct.ThrowIfCancellationRequested();
        return (process.ExitCode, output + await error);
    });

    // `use` gets a file holding the secret in a private temporary folder, removed afterwards (null without a secret).
    internal static async Task<T> WithSecret<T>(string? secret, Func<string?, Task<T>> use)
    {
        if (secret is null) return await use(null);
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "InfraPilot-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            Private(dir, true);
            var file = Path.Combine(dir, "secret");
            File.WriteAllText(file, secret + "\n");
            return await use(file);
        }
        finally { Directory.Delete(dir, true); }
    }

    // Windows keeps these private through the profile folders' ACLs; elsewhere OpenSSH wants owner-only modes.
    static void Private(string path, bool run)
    {
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | (run ? UnixFileMode.UserExecute : 0));
    }
}
