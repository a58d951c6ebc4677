using System.Diagnostics;

namespace InfraPilot.Tests;

public class Catalogue : Isolated
{
    static string[] Profile(string label, string group, string device, string mode, string host, int port, string user = "", params string[] more) =>
        [$"Label: {label}", $"Group: {group}", $"Device: {device}", $"Mode: {mode}", $"Host: {host}", $"Port: {port}", $"User: {user}", .. more];

    static void Click(Control root, string text) => Ui.Run(() => Ui.All<Button>(root).First(b => b.Text == text).PerformClick());

    [Fact]
    public void Window_shows_the_catalogue_and_follows_the_disk()
    {
        Host("web", Profile("Serwer www", "KLIENT1", "Linux", "Password", "127.0.0.1", 2222, "root", "Description: Produkcja"));
        Host("rdp", Profile("Biuro RDP", "KLIENT1", "Windows", "RDP", "127.0.0.2", 3389, "admin", "Favorite: yes"));
        Host("panel", Profile("Panel", "KLIENT2", "WWW", "HTTPS", "panel.test", 443));
        using var w = new Window();

        var tree = Ui.Run(() => w.Tree.Nodes.Cast<TreeNode>().Select(Describe).Single());
        Assert.Equal("Wszyscy klienci(KLIENT1(Serwery Windows(Biuro RDP [RDP])Serwery Linux(Serwer www [SSH]))KLIENT2(Panele WWW(Panel [HTTPS])))", tree);
        Assert.Equal(11, Ui.Run(() => w.List.Columns.Count));
        Assert.Equal("Zapisane profile: 3 | Wyniki: 3 | Na stronie: 3 | Pominięto: 0", w.Status);

        Ui.Run(() => w.Get<TextBox>("search").Text = "produkcja");
        Ui.Until(() => w.List.Items.Count == 1 && w.List.Items[0].Text == "Serwer www");
        Click(w.Form, "Wyczyść");
        Ui.Run(() => w.Get<CheckBox>("favorites").Checked = true);
        Ui.Until(() => w.List.Items.Count == 1 && w.List.Items[0].Text == "Biuro RDP");
        Click(w.Form, "Wyczyść");
        Assert.Equal(3, Ui.Run(() => w.List.Items.Count));

        // A single click opens the device card; "Wróć do listy" returns.
        w.Select("Serwer www");
        Ui.Run(() => { var r = w.List.SelectedItems[0].Bounds; Ui.Call(w.List, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, r.X + 5, r.Y + 3, 0)); });
        var detail = w.Get<Panel>("detail");
        Ui.Until(() => detail.Visible);
        var buttons = Ui.Run(() => Ui.All<Button>(w.Get<FlowLayoutPanel>("detailActions")).Select(b => b.Text).ToArray());
        Assert.Equal("SSH", buttons[0]);
        Assert.Contains("Więcej ▾", buttons);
        Assert.Equal("Serwer www", Ui.Run(() => w.Get<Label>("title").Text));
        Click(detail, "Wróć do listy");
        Ui.Until(() => !detail.Visible && w.List.Visible);

        // A profile written on disk appears by itself; F5 reloads what the watcher did not see.
        Host("vnc", Profile("Recepcja", "KLIENT2", "Computer", "VNC", "127.0.0.3", 5900));
        Ui.Until(() => w.Profiles.Length == 4);
        Ui.Run(() => { w.Get<FileSystemWatcher>("watch").EnableRaisingEvents = false; w.Get<System.Windows.Forms.Timer>("catalogTimer").Stop(); });
        Host("vnc", Profile("Recepcja 2", "KLIENT2", "Computer", "VNC", "127.0.0.3", 5900));
        Ui.Run(() => Ui.Call(w.Form, "OnKeyDown", new KeyEventArgs(Keys.F5)));
        Ui.Until(() => w.Profiles.Any(p => p.Name == "Recepcja 2"));
    }

    static string Describe(TreeNode n) => n.Text + (n.Nodes.Count == 0 ? "" : "(" + string.Concat(n.Nodes.Cast<TreeNode>().Select(Describe)) + ")");

    [Fact]
    public void List_pages_by_50_100_and_all()
    {
        for (int i = 0; i < 120; i++) Host("h" + i, Profile("Host " + i, "G", "Linux", "Password", "10.0.0." + (i + 1), 22, "root"));
        using var w = new Window();
        var pageText = w.Get<Label>("pageText");
        Assert.Equal(50, Ui.Run(() => w.List.Items.Count));
        Assert.Equal("Strona 1/3  |  1–50 z 120", Ui.Run(() => pageText.Text));
        Click(w.Form, "›");
        Click(w.Form, "›");
        Assert.Equal("Strona 3/3  |  101–120 z 120", Ui.Run(() => pageText.Text));
        Ui.Run(() => w.Get<ComboBox>("perPage").SelectedIndex = 1);
        Assert.Equal(100, Ui.Run(() => w.List.Items.Count));
        Ui.Run(() => w.Get<ComboBox>("perPage").SelectedIndex = 2);
        Assert.Equal(120, Ui.Run(() => w.List.Items.Count));
    }

    // Fills the add/edit dialog as the user does; null leaves a field as the dialog set it.
    static Action<Form> Fill(string? protocol = null, string? host = null, string? port = null, string? user = null, string? label = null, string? group = null, string? desc = null) => f =>
    {
        if (protocol is not null) Ui.Field<ComboBox>(f, "protocol").SelectedItem = protocol;
        Ui.Field<CheckBox>(f, "credentials").Checked = false;
        void Set(string field, string? value) { if (value is not null) Ui.Field<Control>(f, field).Text = value; }
        Set("host", host); Set("port", port); Set("user", user); Set("label", label); Set("group", group); Set("desc", desc);
        f.AcceptButton.PerformClick();
    };

    [Fact]
    public void Profile_edits_go_through_the_catalogue_writer()
    {
        Host("web", Profile("Serwer", "ACME", "Linux", "Password", "10.1.1.1", 22, "root"));
        using var w = new Window();
        void Add(string action, Action<Form> fill) { Ui.On("Dodaj profil", fill); w.Action(action); }
        Add("Dodaj profil", Fill("SSH — login i hasło", "10.1.1.9", "2200", "admin", "NAS ssh", "ACME"));
        Add("+ RDP", Fill(host: "10.1.1.2", user: "ACME\\jan", group: "ACME"));
        Add("+ VNC", Fill(host: "10.1.1.3", group: "ACME"));
        Add("+ RustDesk", Fill(host: "123456789", group: "ACME"));
        Add("+ WinBox", Fill(host: "10.1.1.4", user: "admin", group: "ACME"));
        Add("+ HTTPS", Fill(host: "panel.acme.test:8443/admin", group: "ACME"));
        Add("Dodaj profil", Fill("HTTP", "printer.acme.test", user: "", group: "ACME"));
        w.Select("Serwer");
        Add("Dodaj RDP do urządzenia", Fill(user: "administrator"));
        var all = w.Profiles.Select(p => $"{p.Mode} {p.Name} {p.Address}:{p.Port} {p.User} {p.Type}").OrderBy(x => x, StringComparer.Ordinal);
        Assert.Equal(string.Join("\n", new[] {
            "HTTP printer.acme.test http://printer.acme.test/:80  WWW", "HTTPS panel.acme.test https://panel.acme.test:8443/admin:8443  WWW",
            "Password NAS ssh 10.1.1.9:2200 admin Hypervisor", "Password Serwer 10.1.1.1:22 root Linux", "RDP 10.1.1.2 10.1.1.2:3389 ACME\\jan Windows",
            "RDP Serwer 10.1.1.1:3389 administrator Windows", "RustDesk 123456789 123456789:1  Computer", "VNC 10.1.1.3 10.1.1.3:5900  Computer",
            "WinBox 10.1.1.4 10.1.1.4:8291 admin MikroTik" }), string.Join("\n", all));

        // A duplicate is refused with the writer's message and leaves the catalogue as it was.
        Ui.On("Dodaj profil", Fill(host: "10.1.1.3", group: "ACME"));
        var refused = new List<string>();
        Ui.On("InfraPilot", Ui.Press("OK", refused));
        w.Action("+ VNC");
        Assert.StartsWith("Taki profil już istnieje.", refused.Single());
        Assert.Equal(9, w.Profiles.Length);

        w.Select("Serwer");
        Ui.On("Edytuj profil", Fill(label: "Serwer główny", desc: "Szafa 2"));
        w.Action("Edytuj opis");
        Ui.Run(() => w.List.Focus());
        w.Select("Serwer główny");
        Ui.On("Zmień nazwę", Fill(label: ""));
        Ui.On("InfraPilot", Ui.Press("OK", refused));
        Ui.Run(() => Ui.Call(w.Form, "OnKeyDown", new KeyEventArgs(Keys.F2)));
        Ui.Until(() => refused.Count == 2 && !w.Get<bool>("catalogEditBusy"));
        Assert.Equal("Nazwa nie może być pusta.", refused[1]);
        w.Select("Serwer główny");
        w.Action("Ulubione");
        var edited = w.Profiles.Single(p => p.Name == "Serwer główny");
        Assert.True(edited.Favorite);
        Assert.Equal("Szafa 2", edited.Description);
        w.Select("Serwer główny");
        w.Action("Kopiuj IP / ID");
        Assert.Equal("10.1.1.1", Ui.Run(() => Clipboard.GetText()));

        w.Select("Serwer główny");
        Ui.On("InfraPilot", Ui.Press("Yes"));
        w.Action("Usuń profile");
        Assert.Equal(8, w.Profiles.Length);
        Assert.Single(Directory.GetDirectories(Path.Combine(Program.BasePath, "DeletedProfiles")));
        Ui.On("InfraPilot", Ui.Press("Yes"));
        w.Action("Cofnij usunięcie");
        Ui.Until(() => w.Profiles.Any(p => p.Name == "Serwer główny"));
    }

    [Fact]
    public void Import_csv_adds_the_chosen_rows_and_counts_the_skipped()
    {
        var csv = Path.Combine(Root, "hosts.csv");
        File.WriteAllLines(csv, ["Nazwa;Host;Protokol;Login;Port", "Router;10.2.0.1;SSH;admin;22", "Biuro;10.2.0.5;RDP;jan;", "Panel;https://panel.test/;;;",
            "Router kopia;10.2.0.1;SSH;admin;22", "Drukarka;10.2.0.9;IPP;;631"]);
        using var w = new Window();
        var texts = new List<string>();
        Ui.On("InfraPilot", Ui.Press("OK"));
        Ui.On("Open", Ui.File(csv));
        Ui.On("Import", f => Ui.All<Button>(f).First(b => b.Text == "Importuj zaznaczone").PerformClick());
        Ui.On("", Ui.Press("OK", texts));
        w.Action("Import CSV");
        Assert.Equal("Dodano: 3 | pominięto: 1", texts.Single());
        Assert.Equal(["Biuro RDP jan", "Panel HTTPS ", "Router Password admin"], w.Profiles.Select(p => $"{p.Name} {p.Mode} {p.User}").OrderBy(x => x, StringComparer.Ordinal));
        Assert.All(w.Profiles, p => Assert.Equal("IMPORT", p.Group));
    }

    [Fact]
    public void Backup_copy_relaunch_checks_and_reports_by_exit_code()
    {
        var backups = Path.Combine(Program.BasePath, "Backups");
        Directory.CreateDirectory(backups);
        var source = Path.Combine(backups, "InfraPilot-Catalog-1.ipbackup");
        File.WriteAllText(source, "zaszyfrowana kopia");
        var target = Directory.CreateDirectory(Path.Combine(Root, "cel")).FullName;
        int Copy(string file, string folder)
        {
            using var p = Process.Start(new ProcessStartInfo("mono", $"\"{typeof(Program).Assembly.Location}\" --backup-copy \"{file}\" \"{folder}\"") { UseShellExecute = false })!;
            p.WaitForExit();
            return p.ExitCode;
        }
        Assert.Equal(0, Copy(source, target));
        Assert.Equal("zaszyfrowana kopia", File.ReadAllText(Path.Combine(target, "InfraPilot-Catalog-1.ipbackup")));
        Assert.Equal(2, Copy(source, "cel"));
        Assert.Equal(2, Copy(source, backups));
        Assert.Equal(1, Copy(Path.Combine(backups, "brak.ipbackup"), target));
        Assert.Single(Directory.GetFiles(target));
    }

    [Fact]
    public void Help_about_and_folders()
    {
        var log = Path.Combine(Root, "launches.log");
        Environment.SetEnvironmentVariable("IP_STUB_LOG", log);
        using var w = new Window();
        string about = "";
        Ui.On("O programie InfraPilot", f => { about = string.Join("\n", f.Controls.OfType<Label>().Select(l => l.Text)); f.Close(); });
        w.Action("O programie");
        Assert.Contains("InfraPilot 1.0\r\nEdycja: Admin", about);
        var texts = new List<string>();
        Ui.On("Pomoc autora", Ui.Press("OK", texts));
        w.Action("Pomoc autora");
        Ui.On("HOW TO • SSH / SFTP", Ui.Press("OK", texts));
        w.Action("Pomoc SSH / SFTP");
        Assert.StartsWith("Example Support", texts[0]);
        Assert.StartsWith("1. Odblokuj Bitwarden Desktop", texts[1]);
        w.Action("Otwórz logi SSH");
        w.Action("Kopie lokalne");
        Ui.Until(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
        Assert.Equal([$"xdg-open {SshDiagnostics.Folder}", $"xdg-open {Path.Combine(Program.BasePath, "Backups")}"], File.ReadAllLines(log));
    }
}
