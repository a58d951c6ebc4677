/*
 * Dialog that reads a device's interface table over SNMP v2c and lists index, name, description,
 * admin and link status, and speed. It also holds two static helpers for encrypted configuration
 * backups. Read resolves the profile host to IPv4, walks six IF-MIB columns through
 * PrinterSnmp.Walk on one connected UDP socket, and joins them by index key. Backup gets the
 * configuration by SSH or manual paste, shows it for review, and encrypts it into a per-endpoint
 * folder. History decrypts one or two of those files for viewing.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace InfraPilot;

sealed class SwitchPortsDialog : Form
{
    private readonly Profile profile;
    /// <summary>
    /// Cancelled when the form closes, so an in-flight Read stops. It is also the parent of each
    /// read's 45-second timeout.
    /// </summary>
    private readonly CancellationTokenSource life = new();
    private readonly TextBox community = new() { Width = 160, UseSystemPasswordChar = true };
    private readonly ListView list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
    private readonly Label state = new() { Dock = DockStyle.Top, Height = 42, Text = "Podaj community SNMP v2c tylko do odczytu. Nie jest zapisywane." };
    private readonly Button read = new() { Text = "Odczytaj", AutoSize = true };
    /// <summary>
    /// Blocks a second Read while one is still awaiting, and is reset in Read's finally.
    /// </summary>
    private bool running;

    public SwitchPortsDialog(Profile p)
    {
        profile = p;
        Text = "InfraPilot – interfejsy SNMP | " + p.Name;
        Font = new Font("Segoe UI", 9F);
        Size = new Size(850, 580);
        StartPosition = FormStartPosition.CenterParent;
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 45, Padding = new Padding(8) };
        bar.Controls.Add(new Label { Text = "Community (v2c):", AutoSize = true, Margin = new Padding(0, 7, 5, 0) });
        bar.Controls.Add(community); bar.Controls.Add(read);
        foreach (var c in new[] { ("ifIndex", 70), ("Nazwa / interfejs", 180), ("Opis", 240), ("Admin", 90), ("Link", 90), ("Mb/s", 90) }) list.Columns.Add(c.Item1, c.Item2);
        Controls.Add(list); Controls.Add(state); Controls.Add(bar);
        read.Click += async (_, _) => await Read();
        // Closing the form cancels any pending read and clears the community text from the box.
        FormClosed += (_, _) => { life.Cancel(); community.Clear(); };
    }

    private async Task Read()
    {
        if (running) return;
        if (community.Text.Length == 0) { MessageBox.Show(this, "Podaj community SNMP."); return; }
        running = true; read.Enabled = false; list.Items.Clear(); state.Text = "Odczyt IF-MIB…";
        try
        {
            // The linked source ends the read on either form close or after 45 seconds.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(45));
            var ct = timeout.Token;
            // Only an IPv4 address is taken because the socket is created for InterNetwork. A host
            // with no IPv4 address fails with the IOException below.
            IPAddress? ip = (await Dns.GetHostAddressesAsync(profile.Host, ct)).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ip is null) throw new IOException("Brak adresu IPv4.");
            using UdpClient udp = new(AddressFamily.InterNetwork); udp.Connect(ip, 161);
            string c = community.Text;
            // All six walks share the connected socket, community and token and run one after
            // another, so the single 45-second budget covers them all.
            async Task<Dictionary<string, SnmpValue>> Walk(string oid) => await PrinterSnmp.Walk(udp, c, oid, 256, ct);
            var descr = await Walk("1.3.6.1.2.1.2.2.1.2");
            var names = await Walk("1.3.6.1.2.1.31.1.1.1.1");
            var admin = await Walk("1.3.6.1.2.1.2.2.1.7");
            var oper = await Walk("1.3.6.1.2.1.2.2.1.8");
            var speed = await Walk("1.3.6.1.2.1.2.2.1.5");
            var highs = await Walk("1.3.6.1.2.1.31.1.1.1.15");
            // The form may have closed during the awaits, and returning here avoids touching
            // disposed controls.
            if (IsDisposed || life.IsCancellationRequested) return;
            // Rows follow the description column's keys, with leading dots trimmed and sorted
            // numerically so 10 follows 9. Keys that don't parse go last. The other columns are
            // looked up by the same key, so a missing entry gives a blank or a dash.
            foreach (var i in descr.Keys.OrderBy(i => int.TryParse(i.TrimStart('.'), out var n) ? n : int.MaxValue))
            {
                // Speed prefers the high-speed column, which is already in Mb/s. Otherwise bits
                // per second are divided by a million, so 100000000 shows 100 and 1500000 shows
                // 1.5. If neither value is positive, the cell shows a dash.
                long? mbps = highs.GetValueOrDefault(i)?.Number;
                long? sp = speed.GetValueOrDefault(i)?.Number;
                long? op = oper.GetValueOrDefault(i)?.Number;
                // Row colour comes from link status: 1 is green, 2 is gray, and anything else,
                // including a missing value, is orange.
                var row = new ListViewItem(new[] { i.TrimStart('.'), names.GetValueOrDefault(i)?.Text ?? "", descr[i].Text,
                    Status(admin.GetValueOrDefault(i)?.Number), Status(op), mbps > 0 ? mbps.ToString() : sp > 0 ? (sp.Value / 1e6).ToString("0.###") : "—" })
                { ForeColor = op == 1 ? Color.DarkGreen : op == 2 ? Color.DimGray : Color.DarkOrange };
                list.Items.Add(row);
            }
            state.Text = $"Odczytano {list.Items.Count} interfejsów | {DateTime.Now:HH:mm:ss} | IF-MIB może obejmować także VLAN i interfejsy wirtualne.";
        }
        catch (OperationCanceledException) { if (!IsDisposed) state.Text = "Przerwano lub przekroczono limit czasu."; }
        catch (Exception ex) { if (!IsDisposed) state.Text = "SNMP: " + ex.Message; }
        finally { running = false; if (!IsDisposed) read.Enabled = true; }
    }

    /// <summary>
    /// Throws until a backup password is configured. Profiles not in Key mode go straight to manual
    /// paste. Key profiles choose between SSH fetch, paste or cancel, with cancel as the default
    /// button.
    /// </summary>
    internal static async Task Backup(Form owner, Profile p, CancellationToken ct)
    {
        if (!NativeBackup.Configured) throw new InvalidOperationException("Najpierw skonfiguruj hasło szyfrowania kopii w menu Backup.");
        // MikroTik profiles use /export, and every other type uses show running-config.
        string command = p.Type == "MikroTik" ? "/export" : "show running-config", text = "";
        bool manual = p.Mode != "Key";
        if (!manual)
        {
            var ask = MessageBox.Show(owner, "Pobrać konfigurację poleceniem " + command + "? Tak = SSH z kluczem, Nie = wklej ręcznie, Anuluj = wyjdź. Nie zmieniamy konfiguracji.", "Backup konfiguracji", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button3);
            if (ask == DialogResult.Cancel) return;
            manual = ask == DialogResult.No;
        }
        // Fetched output is shown read-only, so the saved text is exactly what the device
        // returned. In manual mode the box is editable for pasting.
        if (!manual) { text = await NativeClients.ReadConfiguration(p, command, ct); if (string.IsNullOrWhiteSpace(text)) throw new IOException("Pusta odpowiedź CLI."); }
        using var dlg = new Form { Text = "Sprawdź konfigurację przed zapisaniem", Size = new Size(850, 600), StartPosition = FormStartPosition.CenterParent };
        var preview = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = !manual, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 9F), Text = text };
        var save = new Button { Dock = DockStyle.Bottom, Height = 38, Text = "Zapisz zaszyfrowaną kopię (.ipcfg)" };
        var hint = new Label { Dock = DockStyle.Top, Height = 54, Text = (manual ? "Połącz się z urządzeniem w terminalu, wykonaj " + command + " i wklej pełny wynik poniżej. " : "") + "Zweryfikuj kompletność i brak błędów lub paginacji. Konfiguracja może zawierać dane poufne." };
        dlg.Controls.Add(preview); dlg.Controls.Add(save); dlg.Controls.Add(hint);
        // The review dialog only closes with OK when the text is non-blank and at most 2,097,152
        // characters; otherwise it stays open.
        save.Click += (_, _) => { if (string.IsNullOrWhiteSpace(preview.Text) || preview.Text.Length > 2_097_152) { MessageBox.Show(dlg, "Wynik jest pusty albo przekracza limit 2 Mi znaków."); return; } dlg.DialogResult = DialogResult.OK; };
        if (dlg.ShowDialog(owner) != DialogResult.OK) return;
        text = preview.Text;
        // The folder name is a hash of the profile's endpoint, which History recomputes to find
        // the same backups. File names are UTC timestamps to the millisecond, so they sort in time
        // order.
        string folder = Path.Combine(Program.BasePath, "SwitchConfigs", WindowsSecrets.Hash(WindowsSecrets.Endpoint(p))); Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + ".ipcfg");
        // The same stored password is used here for Encrypt and in History for Decrypt.
        string pw = WindowsSecrets.ReadHex(NativeBackup.PasswordFile);
        WindowsSecrets.Text(file, NativeBackup.Encrypt(text, pw));
        MessageBox.Show(owner, "Zapisano szyfrowaną kopię:\r\n" + file + "\r\nHasło jak do katalogu InfraPilot.", "Backup switcha");
    }

    /// <summary>
    /// Lets the user pick one or two backups from the endpoint's folder and refuses more than two.
    /// It decrypts them with the stored password and shows one full-width or two side by side.
    /// </summary>
    internal static void History(Form owner, Profile p)
    {
        string folder = Path.Combine(Program.BasePath, "SwitchConfigs", WindowsSecrets.Hash(WindowsSecrets.Endpoint(p)));
        if (!Directory.Exists(folder)) { MessageBox.Show(owner, "Brak kopii dla tego profilu."); return; }
        using var d = new OpenFileDialog { InitialDirectory = folder, Filter = "Zaszyfrowana konfiguracja|*.ipcfg", Multiselect = true, Title = "Wybierz jedną kopię lub dwie do porównania" };
        if (d.ShowDialog(owner) != DialogResult.OK) return;
        if (d.FileNames.Length > 2) { MessageBox.Show(owner, "Wybierz maksymalnie dwie kopie."); return; }
        string pw = WindowsSecrets.ReadHex(NativeBackup.PasswordFile);
        // Files over 8,388,608 bytes are rejected before decryption. That exception, like any from
        // Decrypt, propagates to the caller.
        string[] texts = d.FileNames.Select(file => { if (new FileInfo(file).Length > 8_388_608) throw new IOException("Kopia za duża."); return NativeBackup.Decrypt(File.ReadAllText(file), pw); }).ToArray();
        using var f = new Form { Text = "Historia konfiguracji – " + p.Name, Size = new Size(950, 620), StartPosition = FormStartPosition.CenterParent };
        if (texts.Length == 1)
        {
            f.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 9F), Text = texts[0] });
        }
        else
        {
            var split = new SplitContainer { Dock = DockStyle.Fill };
            // The splitter is centred once the form is shown, when the container has its real
            // width.
            f.Shown += (_, _) => split.SplitterDistance = split.Width / 2;
            for (int i = 0; i < 2; i++)
            {
                var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 9F), Text = texts[i] };
                Control panel = i == 0 ? split.Panel1 : split.Panel2; panel.Controls.Add(box);
                panel.Controls.Add(new Label { Dock = DockStyle.Top, Text = Path.GetFileName(d.FileNames[i]) });
            }
            f.Controls.Add(split);
        }
        f.ShowDialog(owner);
    }

    /// <summary>
    /// Maps the numeric status values 1 to 7 to labels, and turns null or any other value into a
    /// dash.
    /// </summary>
    internal static string Status(long? n) => n switch { 1 => "UP", 2 => "DOWN", 3 => "TEST", 4 => "UNKNOWN", 5 => "DORMANT", 6 => "NOT PRESENT", 7 => "LOWER DOWN", _ => "—" };
}
