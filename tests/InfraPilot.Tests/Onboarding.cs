using System.Text;
using System.Text.Json.Nodes;

namespace InfraPilot.Tests;

// Keys on the SSH stand-in host (onboarding, password policy, offboarding, NAS keys), Login / hasło and the key import.
public class Onboarding : Isolated
{
    static readonly string AuthorizedKeys = Path.Combine(Stand.Sshd, "root", ".ssh", "authorized_keys");
    static string Blob(string pubFile) => File.ReadAllText(pubFile).Split(' ')[1].Trim();
    static string Log => string.Concat(Directory.GetFiles(SshDiagnostics.Folder).Select(File.ReadAllText));
    static string[] KeyProfiles => Directory.Exists(Hosts) ? Directory.GetFiles(Hosts, "native-key-*.txt") : [];

    // A login the way a user tries one: admin's password, no keys.
    static bool PasswordLogin()
    {
        var askpass = Path.Combine(Stand.Keys, "askpass");
        Stand.Sh($"printf '#!/bin/sh\\necho admin-pass\\n' > {askpass} && chmod 700 {askpass}");
        try { Stand.Sh($"SSH_ASKPASS={askpass} SSH_ASKPASS_REQUIRE=force ssh -F none -o UserKnownHostsFile=$HOME/.ssh/known_hosts -o PubkeyAuthentication=no -p 2222 admin@127.0.0.1 true </dev/null"); return true; }
        catch (InvalidOperationException) { return false; }
    }

    static void AsRoot(string command) => Stand.Sh($"ssh -F none -o UserKnownHostsFile=$HOME/.ssh/known_hosts -o BatchMode=yes -o IdentityAgent=$IP_AGENT_SOCK -i {Stand.Key("stand-root")} -p 2222 root@127.0.0.1 '{command}'");

    // Dodaj profil as the user fills it; waits until the last registered answer has been pressed and the edit has ended.
    static void Add(Window w, string protocol, string user, string storage, string method = "su", bool block = false, List<string>? end = null)
    {
        var d = Stand.Begin(w.Form, "Dodaj profil", "Dodaj profil");
        Ui.Run(() =>
        {
            Ui.Field<ComboBox>(d, "protocol").SelectedItem = protocol;
            Ui.Field<TextBox>(d, "host").Text = "127.0.0.1"; Ui.Field<TextBox>(d, "port").Text = "2222"; Ui.Field<TextBox>(d, "user").Text = user;
            Ui.Field<ComboBox>(d, "group").Text = "Test"; Ui.Field<TextBox>(d, "label").Text = "Nowy";
            Ui.Field<ComboBox>(d, "keyStorage").SelectedItem = storage; Ui.Field<ComboBox>(d, "rootMethod").SelectedItem = method;
            Ui.Field<CheckBox>(d, "disablePasswords").Checked = block;
            d.AcceptButton.PerformClick();
        });
        Ui.Until(() => !d.Visible); // closed: the edit has begun
        if (end is not null) Ui.Until(() => end.Count > 0, 60);
        Ui.Until(() => !w.Get<bool>("catalogEditBusy"), 60);
    }

    static void Act(Window w, string profile, string action) { w.Select(profile); w.Action(action); }

    [Fact]
    public void KeyProfileInVaultThroughSuThenPasswordsBlockedUntilTheRollback()
    {
        Vault.Account();
        using var w = new Window();
        var asked = new List<string>();
        foreach (var answer in new[] { Vault.Pw, "admin-pass", "root-pass" }) Stand.Answer(answer);
        Ui.On("Polityka SSH", Ui.Press("Yes"));
        Ui.On("Polityka SSH", Ui.Press("No", asked));
        Add(w, "SSH — klucz", "admin", "Vault", "su", block: true, end: asked);

        var saved = Catalog.Parse("k", File.ReadAllLines(Assert.Single(KeyProfiles)))!;
        Assert.Equal(("Key", "root", "Vault", "Nowy"), (saved.Mode, saved.User, saved.KeyStorage, saved.Name));
        Assert.Contains(Blob(saved.PublicKey), File.ReadAllText(AuthorizedKeys));
        Assert.Contains("onboarding.key_test_ok", Log);
        Assert.StartsWith("Logowanie hasłem SSH: wyłączone.\nZmiana czeka na potwierdzenie", asked[0]);
        Assert.False(PasswordLogin());
        Ui.Until(PasswordLogin, 90); // not confirmed: the host undoes it by itself
    }

    [Fact]
    public void LocalKeyThroughSudoIsEncrypted()
    {
        using var w = new Window();
        foreach (var answer in new[] { "klucz-haslo", "klucz-haslo", "admin-pass" }) Stand.Answer(answer);
        Add(w, "SSH — klucz", "admin", "Local", "sudo");

        var saved = Catalog.Parse("k", File.ReadAllLines(Assert.Single(KeyProfiles)))!;
        Assert.Equal(("root", "Local", Program.SshDir), (saved.User, saved.KeyStorage, Path.GetDirectoryName(saved.PublicKey)));
        var pub = WindowsSecrets.PublicKey(saved);
        NativeBackup.AssertEncryptedKey(File.ReadAllText(WindowsSecrets.LocalKeyPath(pub)), pub);
        Assert.Contains(pub.Split(' ')[1], File.ReadAllText(AuthorizedKeys));
    }

    [Fact]
    public void RootLoginWithOwnKeyAndTheFailedStepsLeaveNoProfile()
    {
        var conf = Path.Combine(Stand.Sshd, "etc", "ssh", "sshd_config.d", "10-test-root.conf");
        File.WriteAllText(conf, "PermitRootLogin yes\n");
        AsRoot("kill -HUP $(cat /run/sshd.pid); sleep 1");
        var pub = Stand.Key("manual", authorize: false);
        using var w = new Window();
        try
        {
            void Try(string password, string step)
            {
                var seen = new List<string>();
                Stand.Pick(pub); Stand.Answer(password); Ui.On("Wdrożenie SSH", Ui.Press("OK", seen));
                Add(w, "SSH — klucz", "root", "Manual", end: seen);
                Assert.Empty(KeyProfiles);
                Assert.Contains("| onboarding.failed | " + step, Log);
            }
            Try("zle-haslo", "password_login");
            Stand.Sh("chmod 666 " + AuthorizedKeys); // sshd's StrictModes: the installed key is refused
            try { Try("root-pass", "key_test"); } finally { Stand.Sh("chmod 600 " + AuthorizedKeys); }
            Stand.Pick(pub); Stand.Answer("root-pass");
            Add(w, "SSH — klucz", "root", "Manual");
            Assert.Contains("Public key: " + pub, File.ReadAllText(Assert.Single(KeyProfiles)));
        }
        finally { File.Delete(conf); AsRoot("kill -HUP $(cat /run/sshd.pid); sleep 1"); }
    }

    [Fact]
    public void PasswordPolicyActions()
    {
        Host("key", Stand.KeyProfile("Serwer", "policy"));
        using var w = new Window();
        var seen = new List<string>();
        void Policy(string action, params string[] answers)
        {
            foreach (var a in answers) Ui.On("Polityka SSH", Ui.Press(a, seen));
            Act(w, "Serwer", action);
        }
        Policy("Polityka SSH", "OK");
        Policy("Blokuj hasła SSH", "Yes", "Yes", "OK");
        Assert.False(PasswordLogin());
        Policy("Zezwól na hasła", "Yes", "No");
        Assert.True(PasswordLogin());
        Policy("Potwierdź zmianę", "OK");
        Policy("Potwierdź zmianę", "OK");
        Assert.Equal(new[] { "Logowanie hasłem SSH: włączone.", "Logowanie hasłem SSH: wyłączone.", "Logowanie hasłem SSH: włączone.", "Polityka SSH: kod 3. Brak zmiany do potwierdzenia." },
            new[] { seen[0], seen[3], seen[6], seen[7] });
        Assert.StartsWith("Logowanie hasłem SSH: włączone.\nZmiana czeka na potwierdzenie", seen[5]);
    }

    [Fact]
    public void OffboardRemovesTheKeyAndBinsTheProfile()
    {
        Host("key", Stand.KeyProfile("Serwer", "offboard"));
        var blob = Blob(Path.Combine(Stand.Keys, "offboard.pub"));
        Assert.Contains(blob, File.ReadAllText(AuthorizedKeys));
        using var w = new Window();
        var seen = new List<string>();
        Ui.On("Wycofaj SSH", Ui.Press("Yes"));
        Ui.On("Wycofaj SSH", Ui.Press("OK", seen));
        Act(w, "Serwer", "Wycofaj SSH");
        Ui.Until(() => seen.Count > 0);
        Assert.Equal("Klucz usunięty z serwera. Profil przeniesiono do kosza (Cofnij usunięcie).", seen[0]);
        Assert.DoesNotContain(blob, File.ReadAllText(AuthorizedKeys));
        Assert.False(File.Exists(Path.Combine(Hosts, "key.txt")));
        Assert.Single(Directory.GetFiles(Path.Combine(Program.BasePath, "DeletedProfiles"), "key.txt", SearchOption.AllDirectories));
    }

    [Fact]
    public void NasKeysForQnapAndSynology()
    {
        Vault.Account();
        using var w = new Window();
        var seen = new List<string>();
        // QNAP through the add dialog: Login / hasło (Local), then the account's own key, Local.
        Ui.On("Login / hasło", f => { Ui.All<TextBox>(f).Last().Text = "admin-pass"; f.AcceptButton.PerformClick(); });
        Stand.Answer("klucz-haslo"); Stand.Answer("klucz-haslo");
        Ui.On("NAS", Ui.Press("OK", seen));
        var d = Stand.Begin(w.Form, "Dodaj profil", "Dodaj profil");
        Ui.Run(() =>
        {
            Ui.Field<ComboBox>(d, "protocol").SelectedItem = "QNAP QTS / QuTS hero";
            Ui.Field<TextBox>(d, "host").Text = "127.0.0.1"; Ui.Field<TextBox>(d, "port").Text = "2222"; Ui.Field<TextBox>(d, "user").Text = "admin";
            Ui.Field<ComboBox>(d, "group").Text = "Test"; Ui.Field<TextBox>(d, "label").Text = "QNAP";
            Ui.Field<CheckBox>(d, "nasKey").Checked = true; Ui.Field<ComboBox>(d, "keyStorage").SelectedItem = "Local";
            d.AcceptButton.PerformClick();
        });
        Ui.Until(() => seen.Count == 1, 60);
        Assert.Equal("Klucz ED25519 zweryfikowany. Profil używa teraz klucza.", seen[0]);
        Ui.Until(() => w.Profiles.Any(p => p.Name == "QNAP" && p.Mode == "Key"));
        var qnap = w.Profiles.Single(p => p.Name == "QNAP");
        Assert.Equal(("admin", "Local", "QNAP QTS / QuTS hero"), (qnap.User, qnap.KeyStorage, qnap.Platform));
        Assert.Contains(Blob(qnap.PublicKey), File.ReadAllText(Path.Combine(Stand.Sshd, "home", "admin", ".ssh", "authorized_keys")));

        // Synology through Wdróż klucz NAS: a root key (Vault) via sudo -i, a separate root profile.
        var syn = Host("syn", "Mode: Password", "Host: 127.0.0.1", "Port: 2222", "User: admin", "Device: NAS", "Platform: Synology DSM", "Group: Biuro", "Label: DS");
        w.Reload();
        Ui.On("Wdróż klucz NAS", Ui.Press("Yes"));
        Ui.On("NAS", Ui.Press("No"));
        Stand.Answer(Vault.Pw); Stand.Answer("admin-pass");
        Ui.On("NAS", Ui.Press("OK", seen));
        Act(w, "DS", "Wdróż klucz NAS");
        Assert.StartsWith("Klucz root zweryfikowany.", seen[1]);
        var root = Catalog.Parse("k", File.ReadAllLines(Directory.GetFiles(Hosts, "native-key-*.txt").Single()))!;
        Assert.Equal(("root", "Key", "Vault", "Synology DSM", "DS (root)"), (root.User, root.Mode, root.KeyStorage, root.Platform, root.Name));
        Assert.Contains(Blob(root.PublicKey), File.ReadAllText(AuthorizedKeys));
        Assert.Contains("Mode: Password", File.ReadAllText(syn));
    }

    [Fact]
    public void StoredSecretsReachPuttyAndRemoteDesktop()
    {
        Vault.Account();
        Host("pw", "Mode: Password", "Host: 127.0.0.1", "Port: 2222", "User: admin", "Device: Linux", "Group: Test", "Label: Haslo");
        var rdp = Host("rdp", "Mode: RDP", "Host: 127.0.0.1", "Port: 3389", "User: admin", "Device: Windows", "Group: Test", "Label: Pulpit");
        using var w = new Window();
        void Credentials(string profile, string store, string password)
        {
            Ui.On("Login / hasło", f => { Ui.All<ComboBox>(f).Single().SelectedItem = store; Ui.All<TextBox>(f).Last().Text = password; f.AcceptButton.PerformClick(); });
            Ui.On("InfraPilot", Ui.Press("OK"));
            Act(w, profile, "Login / hasło");
        }
        Credentials("Haslo", "Local", "admin-pass");
        Assert.Equal("admin-pass", WindowsSecrets.ReadHex(WindowsSecrets.LocalPasswordPath(w.Profiles.Single(p => p.Name == "Haslo"))));
        var mark = Stand.Mark();
        Act(w, "Haslo", "Połącz");
        var putty = Stand.Launched(mark, "putty.exe").Split(' ');
        Assert.Equal("putty.exe -ssh -P 2222 -pwfile", string.Join(" ", putty.Take(5)));
        Assert.Equal("admin@127.0.0.1", putty[6]);
        Assert.False(File.Exists(putty[5]));
        // A PuTTY that refuses -pwfile: the manual connection instead.
        var old = Directory.CreateDirectory(Path.Combine(Root, "old")).FullName;
        Stand.Sh($"printf '#!/bin/sh\\nexit 1\\n' > {old}/putty.exe && chmod 755 {old}/putty.exe");
        var path = Environment.GetEnvironmentVariable("PATH");
        var seen = new List<string>();
        Ui.On("", Ui.Press("OK", seen));
        Environment.SetEnvironmentVariable("PATH", old + ":" + path);
        try { Act(w, "Haslo", "Połącz"); } finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.StartsWith("PuTTY nie odebrał hasła.", Assert.Single(seen));

        Stand.Answer(Vault.Pw);
        Credentials("Pulpit", "Vault", "rdp-pass");
        mark = Stand.Mark();
        Act(w, "Pulpit", "Połącz");
        Assert.Equal("cmdkey.exe /generic:TERMSRV/127.0.0.1 /user:admin /pass ***", Stand.Launched(mark, "cmdkey.exe"));
        Assert.Equal("mstsc.exe /v:127.0.0.1:3389", Stand.Launched(mark, "mstsc.exe"));

        Ui.On("InfraPilot", Ui.Press("Yes")); // Odłączyć zapisane poświadczenia?
        Credentials("Pulpit", "None", "");
        Assert.Contains("Credential storage: None", File.ReadAllText(rdp));
        var log = File.ReadAllText(Path.Combine(Stand.Keys, "launches.log"));
        Assert.DoesNotContain("admin-pass", log);
        Assert.DoesNotContain("rdp-pass", log);
    }

    [Fact]
    public void ImportExistingKeyIntoTheVault()
    {
        Vault.Account();
        var pub = Stand.Key("existing", agent: false, authorize: false);
        Host("key", "Mode: Key", "Host: 127.0.0.1", "Port: 2222", "User: root", "Device: Linux", "Group: Test", "Label: Serwer", "Public key: " + pub, "Key storage: Manual");
        using var w = new Window();
        var seen = new List<string>();
        Stand.Pick(pub[..^4]); Stand.Answer(Vault.Pw); Ui.On("Import klucza", Ui.Press("OK", seen));
        Act(w, "Serwer", "Import klucza do sejfu");
        Assert.StartsWith("Klucz zapisany i zweryfikowany.", Assert.Single(seen));
        var item = JsonNode.Parse(Vault.Bw("list items", session: Ui.Field<NativeVault>(w.Form, "vault").Session))!.AsArray().Single()!;
        Assert.Equal(File.ReadAllText(pub[..^4]), item["sshKey"]!["privateKey"]!.ToString());
        Assert.Equal(Stand.Sh("ssh-keygen -lf " + pub).Split(' ')[1], item["sshKey"]!["keyFingerprint"]!.ToString());
    }

    [Fact]
    public void SerialConsoleRunsTheEmbeddedScriptInPowerShell()
    {
        Host("sw", "Mode: Password", "Host: 127.0.0.1", "Port: 22", "User: admin", "Device: Linux", "Group: Test", "Label: Switch");
        using var w = new Window();
        w.Select("Switch");
        var mark = Stand.Mark();
        var d = Stand.Begin(w.Form, "Konsola COM", "InfraPilot – konsola USB / RS232");
        Ui.Run(() => { Ui.All<ComboBox>(d).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = "COM3"; });
        Stand.Click(d, "Połącz");
        var line = Stand.Launched(mark, "powershell.exe").Split(' ');
        Assert.Equal("-NoLogo -NoProfile -EncodedCommand", string.Join(" ", line.Skip(1).Take(3)));
        var script = Encoding.Unicode.GetString(Convert.FromBase64String(line[4]));
        Assert.Contains(NativeOnboarding.Resource("serial-console.ps1"), script);
        Assert.Contains("} -ComPort 'COM3' -Baud 9600 }", script);
    }

    [Fact]
    public void StartupCheckFindsTheCataloguesKeyInTheAgent()
    {
        Host("key", Stand.KeyProfile("Serwer", "startup"));
        using var w = new Window();
        Ui.Until(() => w.Status == "Bitwarden SSH Agent: klucze dostępne.");
    }
}
