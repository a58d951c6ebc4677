using System.Text.Json;
using System.Text.Json.Nodes;

namespace InfraPilot.Tests;

// RustDesk names synced with the BravebexDesk stand-in (https://localhost:21114, token cdk_test_Bravebex-1), whose
// data file ($IP_BRAVEBEX_DATA) each test writes with address book 12.
public class NameSync : Isolated
{
    const string Url = "https://localhost:21114", Token = "cdk_test_Bravebex-1";
    static readonly string Data = Environment.GetEnvironmentVariable("IP_BRAVEBEX_DATA")!;
    Window w = null!;

    static void Rust(string label, string id) => Host("rd" + id, $"Label: {label}", "Group: FIRMA", "Device: Computer", "Mode: RustDesk", $"Host: {id}", "Port: 21118", $"BravebexDesk URL: {Url}/");
    static void Book(params (int Id, string Rust, string Alias)[] peers) => File.WriteAllText(Data, JsonSerializer.Serialize(new
    { tokens = new[] { Token }, books = new Dictionary<string, object> { ["12"] = peers.Select(p => new { id = p.Id, rustdesk_id = p.Rust, alias = p.Alias, hostname = "PC-" + p.Id }) } }));
    static string Alias(int id) => (string)JsonNode.Parse(File.ReadAllText(Data))!["books"]!["12"]!.AsArray().Single(p => (int)p!["id"]! == id)!["alias"]!;
    string Name(string id) => w.Profiles.Single(p => p.Host == id).Name;
    static void Settings(bool automatic) => WindowsSecrets.Text(Path.Combine(Program.BasePath, "bravebex-sync.dpapi"),
        WindowsSecrets.EncryptHex(JsonSerializer.Serialize(new BravebexSync.Settings(Url, "12", Token, automatic))));

    // Runs an action and returns the text of the BravebexDesk message it shows.
    string Told(string action)
    {
        var texts = new List<string>();
        Ui.On("BravebexDesk", Ui.Press("OK", texts));
        w.Action(action);
        return Assert.Single(texts);
    }

    void Configure(string url, string book, string token, bool automatic) => Ui.On("Synchronizacja nazw", f =>
    {
        var boxes = Ui.All<TextBox>(f).ToArray();
        (boxes[0].Text, boxes[1].Text, boxes[2].Text) = (url, book, token);
        Ui.All<CheckBox>(f).Single().Checked = automatic;
        Ui.All<Button>(f).First(b => b.Text == "Zapisz").PerformClick();
    });

    [Fact]
    public void Settings_saved_encrypted_keep_the_token_and_a_wrong_token_shows_the_HTTP_error()
    {
        Rust("Recepcja", "111");
        Book((1, "111", "Recepcja"));
        w = new Window();
        Configure(Url + "/", "12", "cdk_zly-token", false);
        w.Action("Ustawienia synchronizacji nazw");
        Assert.DoesNotContain("cdk_", File.ReadAllText(Path.Combine(Program.BasePath, "bravebex-sync.dpapi")));
        Assert.Equal("BravebexDesk: HTTP 401. Sprawdź token, uprawnienia i książkę.", Told("Synchronizuj nazwy teraz"));

        Configure(Url, "12", Token, false);
        w.Action("Ustawienia synchronizacji nazw");
        Configure(Url, "12", "", true);
        Assert.StartsWith("BravebexDesk: dopasowane 1, pobrane 0", Told("Ustawienia synchronizacji nazw"));
        Assert.Equal(new BravebexSync.Settings(Url, "12", Token, true), BravebexSync.Load());
    }

    [Fact]
    public void Sync_pulls_pushes_counts_conflicts_and_runs_every_minute()
    {
        Rust("Alfa", "111"); Rust("Beta", "222"); Rust("Gamma", "333"); Rust("Delta", "444");
        Book((1, "111", "Alfa"), (2, "222", "Beta"), (3, "333", "Gamma zdalna"));
        Settings(true);
        w = new Window();
        const string Hint = "\r\nRozbieżności: wybierz profil i użyj Uzgodnij nazwę RustDesk.";
        Assert.Equal("BravebexDesk: dopasowane 3, pobrane 0, wysłane 0, konflikty 1, pominięte 1, odłożone 0." + Hint, Told("Synchronizuj nazwy teraz"));

        Rust("Alfa 2", "111");
        Book((1, "111", "Alfa"), (2, "222", "Beta 2"), (3, "333", "Gamma zdalna"));
        Assert.Equal("BravebexDesk: dopasowane 3, pobrane 1, wysłane 1, konflikty 1, pominięte 1, odłożone 0." + Hint, Told("Synchronizuj nazwy teraz"));
        Assert.Equal(("Alfa 2", "Beta 2"), (Alias(1), Name("222")));

        var timer = w.Get<System.Windows.Forms.Timer>("bravebexTimer");
        Assert.Equal((true, 60_000), Ui.Run(() => (timer.Enabled, timer.Interval)));
        Book((1, "111", "Alfa 3"), (2, "222", "Beta 2"), (3, "333", "Gamma zdalna"));
        Ui.Run(() => Ui.Call(timer, "OnTick", EventArgs.Empty));
        Ui.Until(() => w.Status == "BravebexDesk: dopasowane 3, pobrane 1, wysłane 0, konflikty 1, pominięte 1, odłożone 0.");
        Assert.Equal("Alfa 3", Name("111"));
    }

    [Fact]
    public void Resolve_pushes_or_pulls_the_name()
    {
        Rust("Gamma", "333");
        Book((3, "333", "Gamma zdalna"));
        Settings(false);
        w = new Window();
        w.Select("Gamma");
        Ui.On("Uzgodnij nazwę", Ui.Press("Yes"));
        w.Action("Uzgodnij nazwę RustDesk");
        Assert.Equal("RustDesk ID: 333\r\nInfraPilot: Gamma\r\nBravebexDesk: Gamma zdalna", Assert.Single(Ui.Seen).Split(["\r\n\r\n"], 2, StringSplitOptions.None)[0]);
        Assert.Equal("Gamma", Alias(3));

        Book((3, "333", "Gamma nowa"));
        w.Select("Gamma");
        Ui.On("Uzgodnij nazwę", Ui.Press("No"));
        w.Action("Uzgodnij nazwę RustDesk");
        Ui.Until(() => Name("333") == "Gamma nowa");
        Assert.Equal("BravebexDesk: uzgodniono nazwę.", w.Status);
    }

    public override void Dispose() { w?.Dispose(); base.Dispose(); }
}
