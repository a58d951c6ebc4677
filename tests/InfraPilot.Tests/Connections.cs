namespace InfraPilot.Tests;

public class Connections : Isolated
{
    static string[] Profile(string label, string mode, string host, int port, string user, string device, params string[] extra) =>
        ["Mode: " + mode, "Host: " + host, "Port: " + port, "User: " + user, "Device: " + device, "Group: Test", "Label: " + label, .. extra];

    [Fact]
    public void ConnectOpensEachModesClientAndRecordsTheLaunch()
    {
        Host("key", Stand.KeyProfile("Serwer", "connect"));
        Host("pw", Profile("Haslo", "Password", "127.0.0.1", 2222, "admin", "Linux"));
        Host("rdp", Profile("Pulpit", "RDP", "127.0.0.1", 3389, "admin", "Windows"));
        Host("vnc", Profile("Ekran", "VNC", "127.0.0.1", 5900, "", "Computer"));
        Host("rust", Profile("Zdalny", "RustDesk", "123456789", 1, "", "Computer"));
        Host("winbox", Profile("Router", "WinBox", "127.0.0.1", 8291, "admin", "MikroTik"));
        Host("web", Profile("Panel", "HTTPS", "127.0.0.1", 8443, "", "WWW"));
        Host("nas", Profile("NAS", "Password", "127.0.0.1", 2222, "admin", "NAS", "Platform: Synology DSM", "Group: Biuro"));
        Host("nasroot", Stand.KeyProfile("NAS root", "connect", "Device: NAS", "Platform: Synology DSM"));
        var form = Stand.Main();
        var history = Path.Combine(Program.BasePath, "launch-history.jsonl");
        void Launch(string name, Action<Profile> how, string expected, string recorded)
        {
            var p = Stand.Select(form, name);
            var mark = Stand.Mark();
            Ui.Run(() => how(p));
            Assert.Equal(expected, Stand.Launched(mark, expected.Split(' ')[0]));
            Ui.Until(() => File.Exists(history) && File.ReadAllText(history).Contains("\"Name\":\"" + recorded + "\"") && !Ui.Field<bool>(form, "catalogEditBusy"));
        }
        Action<Profile> button = _ => Ui.Field<Dictionary<string, Button>>(form, "toolbarButtons")["Połącz"].PerformClick();
        Action<Profile> twice = p => Ui.Call(form, "GestureDouble", p);
        Action<Profile> enter = _ => { Ui.Field<ListView>(form, "list").Focus(); Ui.Call(form, "OnKeyDown", new KeyEventArgs(Keys.Enter)); };
        var ssh = "wt.exe -w new new-tab --title {0} System32/OpenSSH/ssh.exe -p 2222 -o IdentitiesOnly=yes -i " + Stand.Keys + "/connect.pub root@127.0.0.1";
        try
        {
            Launch("Serwer", button, string.Format(ssh, "Serwer"), "Serwer");
            // The terminal's ssh logs in through the agent.
            Ui.Until(() => File.ReadAllText(Path.Combine(Stand.Sshd, "sshd.log")).Contains("Accepted publickey for root"));
            Assert.Contains("Last launch: ", File.ReadAllText(Path.Combine(Hosts, "key.txt")));
            Launch("Haslo", twice, "putty.exe -ssh -P 2222 admin@127.0.0.1", "Haslo");
            Launch("Pulpit", enter, "mstsc.exe /v:127.0.0.1:3389", "Pulpit");
            Launch("Ekran", button, "vncviewer.exe 127.0.0.1::5900", "Ekran");
            Launch("Zdalny", twice, "rustdesk.exe --connect 123456789", "Zdalny");
            Launch("Router", enter, "winbox.exe 127.0.0.1:8291 admin", "Router");
            Launch("Panel", button, "xdg-open https://127.0.0.1:8443/", "Panel");
            Launch("NAS", twice, string.Format(ssh, "NAS root"), "NAS root");
            Launch("NAS", _ => Stand.Act(form, "SSH root (klucz)"), string.Format(ssh, "NAS root"), "NAS root");
            var mark = Stand.Mark();
            Stand.Select(form, "Serwer");
            Stand.Act(form, "SSH w karcie");
            Assert.Equal(string.Format(ssh, "Serwer").Replace("-w new", "-w 0"), Stand.Launched(mark, "wt.exe"));
            Stand.Select(form, "Pulpit");
            Stand.Act(form, "RDP ręcznie");
            Assert.Equal("mstsc.exe /v:127.0.0.1:3389 /prompt", Stand.Launched(mark, "mstsc.exe"));
        }
        finally { Stand.Close(form); }
    }

    [Fact]
    public void WinScpStartsOnlyAfterTheSftpTestPasses()
    {
        Host("key", Stand.KeyProfile("Serwer", "connect"));
        Host("closed", Stand.KeyProfile("Zamkniety", "connect", "Port: 2223"));
        var form = Stand.Main();
        try
        {
            var mark = Stand.Mark();
            var seen = new List<string>();
            Ui.On("WinSCP", Ui.Press("No", seen));
            Stand.Select(form, "Zamkniety");
            Stand.Act(form, "WinSCP / SFTP");
            Ui.Until(() => seen.Count == 1);
            Assert.Contains("SFTP: kod 255", seen[0]);
            Stand.Select(form, "Serwer");
            Stand.Act(form, "WinSCP / SFTP");
            Assert.Equal("WinSCP.exe sftp://root@127.0.0.1:2222/", Stand.Launched(mark, "WinSCP.exe"));
            Ui.Until(() => File.ReadAllText(Path.Combine(Hosts, "key.txt")).Contains("Last launch: "));
        }
        finally { Stand.Close(form); }
    }

    [Fact]
    public void TcpTestMonitoringAndWebPanel()
    {
        Host("key", Stand.KeyProfile("Serwer", "connect"));
        Host("closed", Stand.KeyProfile("Zamkniety", "connect", "Port: 2223"));
        var form = Stand.Main();
        try
        {
            string Cell(string name) => Ui.Field<ListView>(form, "list").Items.Cast<ListViewItem>().First(i => i.Text == name).SubItems[1].Text;
            void Cells(string open, string closed) => Ui.Until(() => Cell("Serwer") == open && Cell("Zamkniety") == closed);
            Cells("TCP: port dostępny", "TCP: brak odpowiedzi");
            Stand.Act(form, "Monitoring TCP w tle");
            Cells("TCP: brak odczytu", "TCP: brak odczytu");
            Stand.Act(form, "Monitoring TCP w tle");
            Cells("TCP: port dostępny", "TCP: brak odpowiedzi");
            Stand.Act(form, "Monitoring TCP w tle");
            Cells("TCP: brak odczytu", "TCP: brak odczytu");
            Stand.Select(form, "Serwer");
            Stand.Act(form, "Test TCP");
            Cells("TCP: port dostępny", "TCP: brak odczytu");
            Stand.Select(form, "Zamkniety");
            Stand.Act(form, "Test TCP");
            Cells("TCP: port dostępny", "TCP: brak odpowiedzi");
            var mark = Stand.Mark();
            Stand.Select(form, "Serwer");
            Stand.Act(form, "Panel WWW");
            Assert.Equal("xdg-open https://127.0.0.1/", Stand.Launched(mark, "xdg-open"));
        }
        finally { Stand.Close(form); }
    }

    [Fact]
    public void AgentWithoutTheProfilesKeyOpensBitwardenDesktop()
    {
        Host("key", Stand.KeyProfile("Serwer", "agent", "Key storage: Vault"));
        Stand.Sh("SSH_AUTH_SOCK=$IP_AGENT_SOCK ssh-add -q -d " + Stand.Keys + "/agent.pub");
        var mark = Stand.Mark();
        var form = Stand.Main();
        try
        {
            // The start-up check finds no catalogue key in the agent.
            Stand.Launched(mark, "Bitwarden.exe");
            mark = Stand.Mark();
            Ui.On("Sejf", f => Ui.Press("No")(f) || Ui.Press("OK")(f));
            Stand.Act(form, "Sprawdź sejf");
            Stand.Launched(mark, "Bitwarden.exe");
            // Połącz waits for the key: the agent listing lacks it until Bitwarden Desktop (here ssh-add) provides it.
            mark = Stand.Mark();
            var seen = new List<string>();
            Ui.On("SSH Agent", box => { Stand.Key("agent"); return Ui.Press("Retry", seen)(box); });
            Stand.Select(form, "Serwer");
            Stand.Act(form, "Połącz");
            Assert.Contains("root@127.0.0.1", Stand.Launched(mark, "wt.exe"));
            Assert.Equal("Bitwarden SSH Agent nie udostępnia klucza profilu Serwer.\r\nOdblokuj Bitwarden Desktop, zsynchronizuj i naciśnij Ponów.", Assert.Single(seen));
            Stand.Launched(mark, "Bitwarden.exe");
        }
        finally { Stand.Close(form); }
    }

    [Fact]
    public void ImportReadsOnlyTheProfilesUnencryptedPrivateKey()
    {
        var pub = Stand.Key("import", agent: false, authorize: false);
        Stand.Key("other", agent: false, authorize: false);
        Stand.Sh($"cd {Stand.Keys} && cp import locked && ssh-keygen -q -p -P '' -N tajne -f locked");
        var p = Catalog.Parse("k", ["Mode: Key", "Host: 127.0.0.1", "Port: 2222", "User: root", "Public key: " + pub])!;
        Task<string> Read(string file) => NativeClients.ReadPrivateForProfile(p, Path.Combine(Stand.Keys, file), CancellationToken.None);
        Assert.Equal(File.ReadAllText(Path.Combine(Stand.Keys, "import")), Read("import").Result);
        Assert.Equal("Klucz nie odpowiada profilowi.", Assert.ThrowsAsync<InvalidDataException>(() => Read("other")).Result.Message);
        Assert.StartsWith("Klucz jest chroniony hasłem.", Assert.ThrowsAsync<InvalidDataException>(() => Read("locked")).Result.Message);
    }
}
