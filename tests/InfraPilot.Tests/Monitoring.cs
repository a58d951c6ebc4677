namespace InfraPilot.Tests;

// Beszel monitoring against the hub stand-in (https://localhost:8090, admin@firma.test / Beszel-Haslo-1; its example
// systems: srv-app up, srv-db down, nas-biuro paused, backup pending).
public class Monitoring : Isolated
{
    const string Hub = "https://localhost:8090";
    Window w = null!;

    static string[] Linux(string label, string host, string system = "") =>
        [$"Label: {label}", "Group: FIRMA", "Device: Linux", "Mode: Password", $"Host: {host}", "Port: 22", "User: root",
         "Beszel URL: " + (system.Length > 0 ? Hub + "/system/" + system : "")];

    // What "Status Beszel" stores.
    static void Account(string password = "Beszel-Haslo-1", string hub = Hub)
    {
        Directory.CreateDirectory(Program.BasePath);
        File.WriteAllText(Beszel.AccountPath, System.Text.Json.JsonSerializer.Serialize(new Beszel.Account(hub, "admin@firma.test")));
        WindowsSecrets.Text(Beszel.PasswordPath, WindowsSecrets.EncryptHex(password));
    }

    string StatusButton => Ui.Run(() => w.Get<Dictionary<string, Button>>("toolbarButtons")["Status Beszel"].Text);
    string Column(string name) => Ui.Run(() => w.List.Items.Cast<ListViewItem>().First(i => i.Text == name).SubItems[1].Text);
    void Refresh() { Ui.Until(() => !w.Get<bool>("monitorBusy")); Ui.Wait(() => (Task)Ui.Call(w.Form, "RefreshMonitoring")!); }

    [Fact]
    public void Status_Beszel_shows_hosts_states_and_metrics()
    {
        Account();
        Host("app", Linux("Aplikacja", "10.0.0.10", "srvapp000000001"));
        Host("db", Linux("Baza", "10.0.0.11", "srvdb0000000002"));
        Host("nas", Linux("NAS", "10.0.0.20", "nas000000000003"));
        w = new Window();
        Refresh();
        Assert.Equal("Beszel: 4 host.", StatusButton);
        Assert.Equal(["● Online", "● Offline", "● Wstrzymany"], new[] { "Aplikacja", "Baza", "NAS" }.Select(Column).ToArray());

        w.Select("Aplikacja");
        w.Action("Karta urządzenia");
        var metrics = Ui.Run(() => w.Get<Array>("metrics").Cast<Control>().Select(m => string.Join(" ", Ui.All<Label>(m).Select(l => l.Text).Reverse())).ToArray());
        Assert.Equal(["CPU 12.5 %", "RAM 43.2 %", "Dysk systemowy 61.7 %"], metrics);
        Assert.Equal("Uptime: 3:02:01\r\nSieć (łącznie): 1.25 MiB/s\r\nHost Beszel: srv-app", Ui.Run(() => w.Get<Control>("details").Text));

        Account("zle-haslo");
        Refresh();
        Assert.Equal("Beszel: brak danych", StatusButton);
        Account(hub: "https://localhost:8099");
        Refresh();
        Assert.Equal("Beszel: brak danych", StatusButton);
    }

    [Fact]
    public void Bind_by_search_and_unbind()
    {
        Account();
        Host("srv", Linux("Serwer", "10.0.0.20"));
        w = new Window();
        Ui.Until(() => StatusButton == "Beszel: 4 host.");
        w.Select("Serwer");
        var found = 0;
        Ui.On("ręczne powiązanie", f =>
        {
            var hosts = Ui.All<ListView>(f).Single();
            Ui.All<TextBox>(f).Single().Text = "biuro";
            found = hosts.Items.Count;
            hosts.Items[0].Selected = true;
            Ui.All<Button>(f).First(b => b.Text == "Powiąż").PerformClick();
        });
        Ui.On("Beszel", Ui.Press("Yes"));
        w.Action("Powiąż Beszel");
        Ui.Until(() => w.Profiles.Single().BeszelUrl == Hub + "/system/nas000000000003");
        Assert.Equal(1, found);
        Assert.Equal("Powiązać FIRMA / Serwer z nas-biuro (10.0.0.20)?", Assert.Single(Ui.Seen));

        Ui.On("Beszel", Ui.Press("Yes"));
        w.Select("Serwer");
        w.Action("Usuń powiązanie");
        Ui.Until(() => w.Profiles.Single().BeszelUrl == "");
    }

    public override void Dispose() { w?.Dispose(); base.Dispose(); }
}
