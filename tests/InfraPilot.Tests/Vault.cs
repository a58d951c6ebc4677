using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace InfraPilot.Tests;

// The Sejf jobs through MainForm and NativeVault, against the Bitwarden CLI and Desktop stand-ins.
public class Vault : Isolated
{
    internal const string Pw = "Tajne-Haslo-1";
    readonly MainForm form = Ui.Run(() => new MainForm());
    NativeVault Cli => Ui.Field<NativeVault>(form, "vault");

    // What Konto CLI does on a terminal: point the CLI at the server and log in (the first login makes the account).
    internal static string Bw(string args, string? stdin = null, string session = "")
    {
        var s = new ProcessStartInfo("bw.exe", args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        s.EnvironmentVariables["BITWARDENCLI_APPDATA_DIR"] = Path.Combine(Program.BasePath, "VaultCLI");
        s.EnvironmentVariables["BW_SESSION"] = session;
        using var p = Process.Start(s)!;
        p.StandardInput.Write(stdin ?? ""); p.StandardInput.Close();
        var o = p.StandardOutput.ReadToEnd(); p.WaitForExit();
        return p.ExitCode == 0 ? o.Trim() : throw new IOException("bw " + args);
    }
    internal static string Account() { Bw("config server https://vault.jalleno.pl"); return Bw($"login admin@jalleno.pl {Pw} --raw"); }
    static string Create(string session, string json) => Bw("create item", Convert.ToBase64String(Encoding.UTF8.GetBytes(json)), session);

    static void Password(string pw, List<string>? labels = null) => Ui.On("InfraPilot", f =>
    {
        labels?.AddRange(Ui.All<Label>(f).Select(l => l.Text));
        Ui.All<TextBox>(f).Single().Text = pw;
        f.AcceptButton.PerformClick();
    });
    void Do(string method, params object[] args) => Ui.Wait(() => (Task)Ui.Call(form, method, args)!);
    static T Get<T>(Func<Task<T>> f) { Task<T>? t = null; Ui.Wait(() => t = f()); return t!.Result; }
    string Button => Ui.Run(() => Ui.Field<Dictionary<string, Button>>(form, "toolbarButtons")["Odblokuj sejf"].Text);

    static string Agent()
    {
        var s = new ProcessStartInfo("ssh-add", "-L") { UseShellExecute = false, RedirectStandardOutput = true };
        s.EnvironmentVariables["SSH_AUTH_SOCK"] = Environment.GetEnvironmentVariable("IP_AGENT_SOCK");
        using var p = Process.Start(s)!;
        var o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o;
    }

    [Fact]
    public void UnlockAndLock()
    {
        Ui.On("Bitwarden Desktop", Ui.Press("OK"));
        Ui.On("Sejf", Ui.Press("No"));
        Do("StartupVault", true);
        Assert.Contains("Bitwarden CLI nie jest zalogowany. Uruchomić logowanie?", Ui.Seen);

        Account();
        Password("zle-haslo");
        var refused = new List<string>();
        Ui.On("Vaultwarden", Ui.Press("OK", refused));
        Do("ToggleVault", false);
        Assert.Contains("Bitwarden CLI [unlock]: kod 1", refused.Single());
        Assert.Equal("Odblokuj CLI", Button);

        var labels = new List<string>();
        Ui.On("Bitwarden Desktop", Ui.Press("OK"));
        Ui.On("Sejf", Ui.Press("Yes"));
        Password(Pw, labels);
        Do("StartupVault", true);
        Assert.Contains("Sejf CLI jest zablokowany. Odblokować teraz?", Ui.Seen);
        Assert.Contains("Hasło główne: admin@jalleno.pl", labels);
        Assert.Equal("Zablokuj CLI", Button);

        Do("ToggleVault", true);
        Assert.Equal("Odblokuj CLI", Button);
        Assert.Contains("\"locked\"", Bw("status"));
    }

    [Fact]
    public void SyncWww()
    {
        var s = Account();
        Create(s, """{"type":1,"name":"Panel","login":{"username":"a","uris":[{"uri":"https://panel.example.pl:8443/admin?x=1"},{"uri":"ssh://10.0.0.1"}]}}""");
        Create(s, """{"type":1,"name":"Kopia","login":{"uris":[{"uri":"https://panel.example.pl:8443/admin"}]}}""");
        Create(s, """{"type":1,"name":"NAS","login":{},"fields":[{"type":0,"name":"Panel URL","value":"http://nas.example.pl/"}]}""");
        Create(s, """{"type":1,"name":"Router","login":{"uris":[{"uri":"https://router.example.pl/"}]}}""");
        NativeCatalog.Add(Hosts, "HTTPS", "https://router.example.pl/", 443, "", "WWW", "Router", "", "", "WWW");

        Ui.On("InfraPilot", f => f.AcceptButton.PerformClick()); // Grupa docelowa: WWW
        Password(Pw);
        string[][] rows = [];
        Ui.On("Import – wybierz profile", f =>
        {
            rows = Ui.All<ListView>(f).Single().Items.Cast<ListViewItem>().Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text).ToArray()).ToArray();
            f.AcceptButton.PerformClick();
        });
        Ui.On("", Ui.Press("OK"));
        Do("ImportNative", true);

        Assert.Equal(new[] { "Panel|https://panel.example.pl:8443/admin|HTTPS|WWW", "NAS|http://nas.example.pl/|HTTP|WWW", "Router|https://router.example.pl/|HTTPS|WWW" },
            rows.Select(r => string.Join("|", r)));
        Assert.Contains("Dodano: 2 | pominięto: 1", Ui.Seen);
        var saved = Directory.GetFiles(Hosts).Select(f => Catalog.Parse(f, File.ReadAllLines(f))!).ToArray();
        Assert.Contains(saved, p => p.Mode == "HTTP" && p.WebUrl == "http://nas.example.pl/" && p.Name == "NAS");
        Assert.Contains(saved, p => p.Mode == "HTTPS" && p.Port == 8443 && p.WebUrl == "https://panel.example.pl:8443/admin");
    }

    [Fact]
    public void LoginPasswordInVault()
    {
        Account();
        var path = Host("srv", "Mode: Password", "Group: Klient", "Host: 10.1.2.3", "Port: 22", "User: admin", "Credential storage: Vault");
        var p = Catalog.Parse(path, File.ReadAllLines(path))!;
        Password(Pw);
        Do("EnsureVault");
        var id = Get(() => Cli.SaveLogin(form, p, "pierwsze", default));
        Assert.Equal(id, Get(() => Cli.SaveLogin(form, p, "", default))); // empty password: the existing item is found

        p = p with { VaultId = id };
        Assert.Equal("pierwsze", Get(() => (Task<string>)Ui.Call(form, "Secret", p)!));
        Ui.On("Vaultwarden", Ui.Press("Yes"));
        Assert.Equal(id, Get(() => Cli.SaveLogin(form, p, "drugie", default)));
        Assert.Equal("drugie", Get(() => Cli.Password(p, default)));
        var item = JsonNode.Parse(Bw("list items", session: Cli.Session))!.AsArray().Single()!;
        Assert.Equal("ssh://10.1.2.3:22", item["login"]!["uris"]![0]!["uri"]!.ToString());
    }

    [Fact]
    public void KeyOfferedByAgent()
    {
        var s = Account();
        var dir = Directory.CreateDirectory(Path.Combine(Root, "k")).FullName;
        Process.Start("ssh-keygen", $"-q -t ed25519 -N \"\" -f {dir}/id").WaitForExit();
        var pub = File.ReadAllText(dir + "/id.pub").Trim();
        Create(s, new JsonObject { ["type"] = 5, ["name"] = "SSH - Klient - srv", ["sshKey"] = new JsonObject { ["privateKey"] = File.ReadAllText(dir + "/id"), ["publicKey"] = pub } }.ToJsonString());
        Bw("lock");
        Assert.DoesNotContain(pub, Agent());

        Password(Pw);
        Ui.Wait(() => Cli.Ensure(form, default));
        Assert.Contains(pub, Agent());
        Assert.StartsWith(Get(() => Cli.GetOrCreateKey("SSH - Klient - srv", default)), pub);
        Ui.Wait(() => Cli.Lock(default));
        Assert.DoesNotContain(pub, Agent());
    }
}
