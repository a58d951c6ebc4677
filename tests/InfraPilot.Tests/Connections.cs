namespace InfraPilot.Tests;

public class Connections : Isolated
{
    [Fact]
    public void ConnectOpensEachModesClientAndRecordsTheLaunch()
    {
        var key = Host("key", Stand.KeyProfile("Serwer", "connect"));
        var form = Stand.Main();
        try
        {
            Stand.Select(form, "Serwer");
            var mark = Stand.Mark();
            Stand.Act(form, "Połącz");
            var line = Stand.Launched(mark, "wt.exe");
            Assert.Contains("System32/OpenSSH/ssh.exe -p 2222", line);
            Ui.Until(() => File.ReadAllText(Path.Combine(Stand.Sshd, "sshd.log")).Contains("Accepted publickey for root"), 20);
            Ui.Until(() => File.ReadAllText(key).Contains("Last launch:"));
        }
        finally { Stand.Close(form); }
    }
}
