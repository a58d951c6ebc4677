namespace InfraPilot.Tests;

// Beszel monitoring against the hub stand-in (https://localhost:8090, admin@firma.test / Beszel-Haslo-1; its example
// systems: srv-app up, srv-db down, nas-biuro paused, backup pending), the account set in the engine's Status Beszel.
public class Monitoring : WithEngine
{
    const string Hub = "https://localhost:8090";

    static string[] Linux(string label, string host, string system = "") =>
        [$"Label: {label}", "Group: FIRMA", "Device: Linux", "Mode: Password", $"Host: {host}", "Port: 22", "User: root",
         "Beszel URL: " + (system.Length > 0 ? Hub + "/system/" + system : "")];

    Button StatusButton => W.Get<Dictionary<string, Button>>("toolbarButtons")["Status Beszel"];
    string Column(string name) => Ui.Run(() => W.List.Items.Cast<ListViewItem>().First(i => i.Text == name).SubItems[1].Text);

    // Status Beszel: the engine's window (hub, e-mail, password), then the refresh that follows shows `shown` on the button.
    void Configure(string shown, params string[] texts)
    {
        Ui.Run(() => StatusButton.Text = "");
        Run("Status Beszel", () => Answer("Status Beszel", texts));
        Ui.Until(() => StatusButton.Text == shown);
    }

    [Fact]
    public void Status_Beszel_shows_hosts_states_and_metrics()
    {
        Host("app", Linux("Aplikacja", "10.0.0.10", "srvapp000000001"));
        Host("db", Linux("Baza", "10.0.0.11", "srvdb0000000002"));
        Host("nas", Linux("NAS", "10.0.0.20", "nas000000000003"));
        Open();
        Configure("Beszel: 4 host.", Hub, "admin@firma.test", "Beszel-Haslo-1");
        Assert.NotEqual("Beszel-Haslo-1", File.ReadAllText(Beszel.PasswordPath));
        Assert.Equal(["● Online", "● Offline", "● Wstrzymany"], new[] { "Aplikacja", "Baza", "NAS" }.Select(Column).ToArray());

        W.Select("Aplikacja");
        W.Action("Karta urządzenia");
        var metrics = Ui.Run(() => W.Get<Array>("metrics").Cast<Control>().Select(m => string.Join(" ", Ui.All<Label>(m).Select(l => l.Text).Reverse())).ToArray());
        Assert.Equal(["CPU 12.5 %", "RAM 43.2 %", "Dysk systemowy 61.7 %"], metrics);
        Assert.Equal("Uptime: 3:02:01\r\nSieć (łącznie): 1.25 MiB/s\r\nHost Beszel: srv-app", Ui.Run(() => W.Get<Control>("details").Text));

        Configure("Beszel: brak danych", "", "", "zle-haslo");
        Configure("Beszel: brak danych", "https://localhost:8099", "", "Beszel-Haslo-1");
        Assert.Equal("https://localhost:8099", Ui.Run(() => W.Get<Beszel>("beszel").Hub));
    }

    [Fact]
    public void Bind_by_search_open_and_unbind()
    {
        Host("srv", Linux("Serwer", "10.0.0.20"));
        Open();
        Configure("Beszel: 4 host.", Hub, "admin@firma.test", "Beszel-Haslo-1");
        W.Select("Serwer");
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
        W.Action("Powiąż Beszel");
        Ui.Until(() => W.Profiles.Single().BeszelUrl == Hub + "/system/nas000000000003");
        Assert.Equal(1, found);
        Assert.Equal("Powiązać FIRMA / Serwer z nas-biuro (10.0.0.20)?", Assert.Single(Ui.Seen));

        W.Select("Serwer");
        Run("Otwórz monitoring", () => { });
        Launched(l => l == "xdg-open " + Hub + "/system/nas000000000003");

        Ui.On("Beszel", Ui.Press("Yes"));
        W.Select("Serwer");
        W.Action("Usuń powiązanie");
        Ui.Until(() => W.Profiles.Single().BeszelUrl == "");
    }
}
