using System.Net;
using System.Net.Sockets;
using System.Text;

namespace InfraPilot.Tests;

// Drukarki / LAN, alerts and mail, the LAN scanner and switch ports, against the snmpsim devices (printer 127.0.0.21,
// switch 127.0.0.22) and the SMTP stand-in (localhost:587, STARTTLS, mails in $IP_MAIL_DIR).
public class Printers : Isolated
{
    const string Login = "alerty@firma.test", Password = "Smtp-Haslo-1";
    static readonly string MailDir = Environment.GetEnvironmentVariable("IP_MAIL_DIR")!;
    readonly HashSet<string> oldMails = [.. Directory.Exists(MailDir) ? Directory.GetFiles(MailDir) : []];
    readonly PrinterMonitor monitor = Ui.Run(() => new PrinterMonitor());
    PrinterUi? ui;
    PrinterUi Ui_ => ui ??= Ui.Run(() => { var f = new PrinterUi(monitor); f.Show(); return f; });

    static void Click(Control root, string text) => Ui.All<Button>(root).First(b => b.Text.Replace("&", "") == text).PerformClick();
    // Clicks after the harness's answer returns: a modal opened inside an answer would wait for answers that cannot come.
    static bool Later(Control root, string text) { root.BeginInvoke(new Action(() => Click(root, text))); return true; }
    void Press(string button) => Ui.Run(() => Click(Ui_, button));
    // Fills a dialog's text boxes in order (null = leave) and presses a button.
    static Func<Form, bool> Fill(string button, params string?[] values) => f =>
    {
        var boxes = Ui.All<TextBox>(f).ToArray();
        for (int i = 0; i < values.Length; i++) if (values[i] is { } v) boxes[i].Text = v;
        Click(f, button);
        return true;
    };
    // Runs the steps on successive ticks while the form is open; a step returns false to be tried again.
    static Func<Form, bool> Steps(params Func<Form, bool>[] steps) { int i = 0; return f => { if (steps[i](f)) i++; return i == steps.Length; }; }
    string[] Row(int i) => Ui.Run(() => Ui.Field<ListView>(Ui_, "list").Items[i].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text).ToArray());
    // The stand-in's new messages, head and decoded body (Mono's SmtpClient sends UTF-8 text as base64).
    string[] NewMails() => [.. Directory.GetFiles(MailDir).Where(x => !oldMails.Contains(x)).OrderBy(x => x).Select(File.ReadAllText)
        .Select(t => t.Split(["\r\n\r\n"], 2, StringSplitOptions.None)).Select(p => p[0] + "\r\n\r\n" + Encoding.UTF8.GetString(Convert.FromBase64String(p[1])))];
    static PrinterMailOptions Smtp() => new("SMTP", "localhost", 587, "drukarki@firma.test", "admin@firma.test", Login, WindowsSecrets.EncryptHex(Password));

    [Fact]
    public void AddReadEditWebAndRemove()
    {
        Ui.On("Drukarka SNMP", Fill("Zapisz", "127.0.0.21", "Biuro", "Firma A", "public", ""));
        Press("Dodaj drukarkę");
        var added = Assert.Single(monitor.Targets);
        Assert.NotEqual("public", added.Community);

        Press("Odczytaj teraz");
        Ui.Until(() => !monitor.Busy);
        Ui.Run(() => Ui.Field<ListView>(Ui_, "list").Items[0].Selected = true);
        Assert.Equal(["Biuro", "Firma A", "127.0.0.21", "Alert drukarki", "Black Toner 4% | Imaging Drum 8% | Maintenance Kit 80%"], Row(0).Take(5).ToArray());
        Assert.Equal("Biuro / 127.0.0.21\r\nHP LaserJet Pro M404dn\r\nNumer seryjny: PHBQM12345 | Licznik (impressions): 48213\r\n" +
            "Black Toner: 4%\r\nImaging Drum: 8%\r\nMaintenance Kit: 80%\r\nKrytyczny: Tray 2 empty", Ui.Run(() => Ui.Field<TextBox>(Ui_, "details").Text));

        Ui.On("Drukarka SNMP", Fill("Zapisz", null, "Recepcja", null, "", "serwis@firma.test"));
        Press("Edytuj");
        Assert.Equal(added with { Name = "Recepcja", To = "serwis@firma.test" }, Assert.Single(new PrinterMonitor().Targets));

        var log = Path.Combine(Root, "launches.log");
        Environment.SetEnvironmentVariable("IP_STUB_LOG", log);
        Press("Panel WWW");
        Ui.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("xdg-open http://127.0.0.21"));

        Ui.On("Drukarki", Ui.Press("Yes"));
        Press("Usuń");
        Assert.Empty(new PrinterMonitor().Targets);
    }

    [Fact]
    public void AddRefusesBadIpMissingCommunityAndDuplicate()
    {
        var texts = new List<string>();
        Ui.Run(() => monitor.Save(monitor.Options with { Devices = [new("x", "127.0.0.21", "A", "", "c")] }));
        foreach (var v in new[] { new[] { "192.168.1", "A", "", "public", "" }, ["127.0.0.21", "A", "", "", ""], ["127.0.0.21", "B", "", "public", ""] })
        {
            Ui.On("Drukarka SNMP", Fill("Zapisz", v));
            Ui.On("InfraPilot", Ui.Press("OK", texts));
            Press("Dodaj drukarkę");
        }
        Assert.Equal(["Podaj IPv4 i nazwę.", "Podaj community SNMP tylko do odczytu.", "Drukarka już istnieje."], texts);
    }

    [Fact]
    public void MonitoringMailsEachCrossingOnce()
    {
        PrinterTarget printer = new("p", "127.0.0.21", "Biuro", "", WindowsSecrets.EncryptHex("public")), silent = new("s", "127.0.0.29", "Magazyn", "", printer.Community);
        Ui.Run(() => monitor.Save(new(true, 7, 5, 1, [printer, silent], Smtp())));
        var timer = Ui.Field<System.Windows.Forms.Timer>(monitor, "timer");
        Assert.True(Ui.Run(() => timer.Enabled && timer.Interval == 7 * 60_000));
        void Tick() { Ui.Run(() => Ui.Call(timer, "OnTick", EventArgs.Empty)); Ui.Until(() => !monitor.Busy); }

        Tick(); Tick();
        var first = Assert.Single(NewMails());
        Assert.Contains("X-Envelope-To: admin@firma.test", first);
        Assert.EndsWith("M404dn\r\n\r\nBlack Toner: 4% (NISKI)\r\nKrytyczny: Tray 2 empty", first);
        Assert.StartsWith("Wysłano", monitor.Get("p")!.MailState);
        Assert.Equal(("Brak odpowiedzi SNMP (2×)", 2, null), (monitor.Get("s")!.State, monitor.Get("s")!.Failures, monitor.Get("s")!.Reading));

        Ui.Run(() => monitor.Save(monitor.Options with { Warning = 10, Critical = 5, Devices = [printer with { To = "serwis@firma.test" }] }));
        Tick(); Tick();
        var second = NewMails().Skip(1).Single();
        Assert.Contains("X-Envelope-To: serwis@firma.test", second);
        Assert.EndsWith("M404dn\r\n\r\nBlack Toner: 4% (KRYTYCZNY)\r\nImaging Drum: 8% (NISKI)", second);

        Ui.Run(() => monitor.Save(monitor.Options with { Enabled = false }));
        Assert.False(Ui.Run(() => timer.Enabled));
    }

    [Fact]
    public void MailSettingsSavedReloadedAndTested()
    {
        string status = "";
        Ui.On("alerty i poczta", f =>
        {
            Ui.Field<CheckBox>(f, "enabled").Checked = true;
            foreach (var (name, text) in new[] { ("host", "localhost"), ("from", "drukarki@firma.test"), ("to", "admin@firma.test"), ("login", Login), ("password", Password) })
                Ui.Field<TextBox>(f, name).Text = text;
            Ui.Field<NumericUpDown>(f, "port").Value = 465;
            Click(f, "Zapisz");
            status = Ui.Field<Label>(f, "status").Text;
            Ui.Field<NumericUpDown>(f, "port").Value = 587;
            Click(f, "Zapisz");
        });
        Press("Alerty / poczta");
        Assert.Equal("Podaj serwer SMTP z STARTTLS (np. port 587).", status);
        Assert.DoesNotContain(Password, File.ReadAllText(Path.Combine(Program.BasePath, "printers.json")));

        var reloaded = Ui.Run(() => new PrinterMonitor());
        Assert.Equal(Smtp() with { Password = "" }, reloaded.Mail with { Password = "" });
        ui = Ui.Run(() => { var f = new PrinterUi(reloaded); f.Show(); return f; });
        Ui.On("alerty i poczta", Steps(f => { Click(f, "Wyślij test"); return true; }, f => !Ui.Field<bool>(f, "busy"),
            f => { status = Ui.Field<Label>(f, "status").Text; Click(f, "Anuluj / zamknij"); return true; }));
        Press("Alerty / poczta");
        Assert.Equal("Test wysłany.", status);
        var mail = Assert.Single(NewMails());
        Assert.Contains("X-Envelope-To: admin@firma.test\r\nX-Login: " + Login + "\r\nX-TLS: TLSv1.", mail);
    }

    [Fact]
    public void LanScanCancelExportWakeAndAdd()
    {
        string csv = Path.Combine(Root, "lan.csv");
        int cancelled = 0;
        string[][] rows = [];
        using var wol = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.31"), 9)) { Client = { ReceiveTimeout = 5000 } };
        var texts = new List<string>();
        ListView Hosts(Form f) => Ui.Field<ListView>(f, "hosts");
        bool Idle(Form f) => Ui.Field<CancellationTokenSource?>(f, "active") is null;
        bool Wake(Form f, string mac) { Ui.On("Wake-on-LAN", Fill("Zapisz", mac)); Ui.On("", Ui.Press("OK", texts)); return Later(f, "Wake-on-LAN"); }
        bool Scan(Form f, string range) { Ui.Field<TextBox>(f, "range").Text = range; Click(f, "Skanuj"); return true; }
        Ui.On("Skaner LAN", Steps(
            f => { Scan(f, "127.0.0.0/22"); Click(f, "Anuluj skan"); return true; },
            f => { if (!Idle(f)) return false; cancelled = Hosts(f).Items.Count; return true; },
            f => Scan(f, "127.0.0.0/27"),
            f => { if (!Idle(f)) return false; rows = [.. Hosts(f).Items.Cast<ListViewItem>().Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text).ToArray())]; return true; },
            f => { Ui.On("Save", Ui.File(csv)); return Later(f, "Eksport CSV"); },
            f => File.Exists(csv),
            f => Wake(f, "00:11:22:aa:bb:zz"), f => texts.Count == 1, f => Wake(f, "00-11-22-AA-BB-CC"), f => texts.Count == 2,
            f => { Hosts(f).Items.Cast<ListViewItem>().First(i => i.Text == "127.0.0.21").Selected = true; Click(f, "Dodaj drukarkę"); return true; }));
        Ui.On("Drukarka SNMP", Fill("Zapisz", null, null, null, "public"));
        Press("Skaner LAN");

        Assert.InRange(cancelled, 0, 1000);
        Assert.Equal(30, rows.Length);
        Assert.Contains(rows, r => r.SequenceEqual(["127.0.0.1", "localhost", "", "—"]));
        Assert.Contains(rows, r => r.SequenceEqual(["127.0.0.21", "", "9100", "Tak (port druku)"]));
        Assert.Contains("\"127.0.0.21\";\"\";\"9100\"", File.ReadAllLines(csv));
        Assert.Equal(["Nieprawidłowy adres MAC (np. 00:11:22:AA:BB:CC).", "Wysłano magic packet. Nie potwierdza to uruchomienia urządzenia."], texts);
        IPEndPoint? from = null;
        var packet = wol.Receive(ref from);
        Assert.Equal(Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(new byte[] { 0, 0x11, 0x22, 0xAA, 0xBB, 0xCC }, 16).SelectMany(x => x)), packet);
        Assert.Equal(("127.0.0.21", "127.0.0.21"), (monitor.Targets.Single().Host, monitor.Targets.Single().Name));
    }

    [Fact]
    public void SwitchPortsAndWrongCommunity()
    {
        var d = Ui.Run(() => new SwitchPortsDialog(new("s", "sw-biuro", "Firma", "Switch", "Key", "127.0.0.22", 22, "admin", "", "", "", "", "", "", "", "", "", "", false)));
        string[][] Read(string community)
        {
            Ui.Run(() => Ui.Field<TextBox>(d, "community").Text = community);
            Ui.Wait(() => (Task)Ui.Call(d, "Read")!);
            return Ui.Run(() => Ui.Field<ListView>(d, "list").Items.Cast<ListViewItem>().Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text).ToArray()).ToArray());
        }
        var ports = Read("public");
        Assert.Equal(11, ports.Length);
        Assert.Equal(["1", "Gi1/0/1", "GigabitEthernet1/0/1", "UP", "UP", "1000"], ports[0]);
        Assert.Equal(["4", "Gi1/0/4", "GigabitEthernet1/0/4", "DOWN", "DOWN", "1000"], ports[3]);
        Assert.Equal(["100", "Vl1", "Vlan1", "UP", "UP", "1000"], ports[10]);
        Assert.Equal("10000", ports[8][5]);
        Assert.Empty(Read("prywatne"));
        Assert.Equal("Przerwano lub przekroczono limit czasu.", Ui.Run(() => Ui.Field<Label>(d, "state").Text));
        Ui.Run(d.Dispose);
    }

    [Fact]
    public void GoogleSignInOutlastsAnIdleConnection()
    {
        var mark = Stand.Mark();
        var signIn = PrinterMail.SignIn("klient.apps.googleusercontent.com", "", CancellationToken.None);
        var query = new Uri(Stand.Launched(mark, "xdg-open").Substring("xdg-open ".Length)).Query.TrimStart('?').Split('&')
            .Select(x => x.Split('=')).ToDictionary(x => x[0], x => Uri.UnescapeDataString(x[1]));
        var port = new Uri(query["redirect_uri"]).Port;
        // A browser's preconnect that never sends a request, then the redirect with the user's refusal.
        using var idle = new TcpClient("127.0.0.1", port);
        Thread.Sleep(6000);
        using var browser = new TcpClient("127.0.0.1", port);
        var request = Encoding.ASCII.GetBytes("GET /?state=" + query["state"] + "&error=access_denied HTTP/1.1\r\n\r\n");
        browser.GetStream().Write(request, 0, request.Length);
        Assert.Equal("Google: zgoda anulowana.", Assert.Throws<AggregateException>(() => signIn.Wait(30_000)).InnerException!.Message);
    }

    public override void Dispose() { Ui.Run(() => { ui?.Close(); monitor.Dispose(); }); base.Dispose(); }
}
