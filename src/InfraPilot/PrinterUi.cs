/*
 * Shows the printers monitored by a PrinterMonitor in a Windows Forms list, with status, supplies
 * and mail state per row and a details pane for the selected row. RefreshRows rebuilds the list
 * each time the monitor raises Changed and keeps the selection by target Id. Adding, editing and
 * removing build a new device array and pass it to monitor.Save, and none of them starts while a
 * reading is running. A nested LAN scanner streams found hosts into a list, exports them to CSV,
 * sends Wake-on-LAN, and can hand a chosen host to the add dialog with its fields filled in.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace InfraPilot;

internal sealed class PrinterUi : Form
{
    private readonly PrinterMonitor monitor;
    private readonly ListView list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    private readonly TextBox details = new() { Dock = DockStyle.Bottom, Height = 175, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly Label info = new() { Dock = DockStyle.Top, Height = 36 };
    private readonly FlowLayoutPanel bar = new() { Dock = DockStyle.Top, Height = 76, WrapContents = true };
    private readonly CancellationTokenSource life = new();
    /// <summary>
    /// Creates a themed, auto-sized toolbar button whose click runs the given action.
    /// </summary>
    private static Button Btn(string name, Action action)
    {
        Button c = new() { Text = name, AutoSize = true, Height = 32, Padding = new Padding(5, 0, 5, 0) };
        UiTheme.Style(c, "");
        c.Click += (_, _) => action();
        return c;
    }
    public PrinterUi(PrinterMonitor m)
    {
        monitor = m;
        Text = "InfraPilot / Drukarki i sieć";
        Font = new("Segoe UI", 9);
        Size = new(1100, 650);
        MinimumSize = new(770, 490);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        foreach ((string, int) f in new[] { ("Drukarka", 180), ("Klient / grupa", 130), ("IP", 125), ("Status", 150), ("Materiały", 210), ("Ostatni odczyt", 140), ("E-mail", 240) }) list.Columns.Add(f.Item1, f.Item2);
        foreach (Button b in new[]
        {
            Btn("Dodaj drukarkę", () => Edit(null)), Btn("Edytuj", () => { if (Selected is { } p) Edit(p); }), Btn("Usuń", Remove),
            Btn("Odczytaj teraz", () => monitor.Tick(true)), Btn("Skaner LAN", Scan), Btn("Panel WWW", Web), Btn("Alerty / poczta", Settings)
        }) bar.Controls.Add(b);
        // Docking follows the order controls are added: the last one added docks first. So the
        // button bar is at the very top, the info label sits under it, details docks at the
        // bottom, and the list fills what remains.
        Controls.Add(list); Controls.Add(details); Controls.Add(info); Controls.Add(bar);
        list.SelectedIndexChanged += (_, _) => Detail();
        list.MouseDoubleClick += (_, e) => { if (e.Button == MouseButtons.Left && list.GetItemAt(e.X, e.Y)?.Tag is PrinterTarget) Web(); };
        monitor.Changed += RefreshRows;
        // Unsubscribing stops the monitor from calling RefreshRows on this form after it has
        // closed.
        FormClosed += (_, _) => { monitor.Changed -= RefreshRows; life.Cancel(); life.Dispose(); };
        RefreshRows();
    }
    private PrinterTarget? Selected => list.SelectedItems.Count == 1 ? list.SelectedItems[0].Tag as PrinterTarget : null;
    /// <summary>
    /// The selected Id is captured before the list is cleared, and the matching row is reselected
    /// as rows are rebuilt. Without this, every refresh would drop the user's selection.
    /// </summary>
    private void RefreshRows()
    {
        if (IsDisposed) return;
        string selected = Selected?.Id ?? "";
        list.BeginUpdate(); list.Items.Clear();
        foreach (PrinterTarget t in monitor.Targets)
        {
            PrinterStatus? s = monitor.Get(t.Id);
            PrinterReading? r = s?.Reading;
            string materials = r is null ? "—" : string.Join(" | ", r.Supplies.Select(a => a.Name + " " + (a.Percent is { } n ? n + "%" : "?")));
            ListViewItem it = new([t.Name, t.Group, t.Host, s?.State ?? "Nie odczytano", materials, s?.At.ToString("g") ?? "—", s?.MailState ?? ""]) { Tag = t };
            // A row turns red if the reading has any alert or any supply rates KRYTYCZNY under the
            // configured warning and critical thresholds. Otherwise it turns amber if any supply
            // rates NISKI, and it keeps the default colour if there is no reading.
            if (r is not null && (r.Alerts.Length > 0 || r.Supplies.Any(a => PrinterMonitor.Tier(a.Percent, monitor.Options.Warning, monitor.Options.Critical) == "KRYTYCZNY"))) it.ForeColor = UiTheme.Red;
            else if (r is not null && r.Supplies.Any(a => PrinterMonitor.Tier(a.Percent, monitor.Options.Warning, monitor.Options.Critical) == "NISKI")) it.ForeColor = UiTheme.Amber;
            list.Items.Add(it);
            if (t.Id == selected) it.Selected = true;
        }
        list.EndUpdate();
        // While a reading is running, the status line shows a busy message in place of the
        // monitor's last error.
        info.Text = $"  Monitoring: {(monitor.Options.Enabled ? "włączony" : "wyłączony")} | co {monitor.Options.Minutes} min | tylko podczas pracy Admina | {(monitor.Busy ? "Odczyt w toku…" : monitor.LastError)}";
        Detail();
    }
    private void Detail()
    {
        if (Selected is not { } t) { details.Clear(); return; }
        PrinterStatus? s = monitor.Get(t.Id);
        PrinterReading? r = s?.Reading;
        // With no reading, this shows the stored state, or a placeholder if there is no status at
        // all. An empty page counter and a supply without a percentage both show as n/d.
        details.Text = t.Name + " / " + t.Host + "\r\n" + (r is null ? s?.State ?? "Brak odczytu" : r.Model + "\r\nNumer seryjny: " + r.Serial + " | Licznik (impressions): " + (r.Pages.Length == 0 ? "n/d" : r.Pages) + "\r\n" + string.Join("\r\n", r.Supplies.Select(a => a.Name + ": " + (a.Percent is { } n ? n + "%" : "n/d"))) + "\r\n" + string.Join("\r\n", r.Alerts));
    }
    /// <summary>
    /// Any exception from the action is reported to the user as a message box instead of spreading
    /// into the UI event handler.
    /// </summary>
    private void Safe(Action a) { try { a(); } catch (Exception e) { MessageBox.Show(this, e.Message, "InfraPilot"); } }
    /// <summary>
    /// Returns false and warns the user while the monitor is busy, so no configuration change
    /// overlaps a reading.
    /// </summary>
    private bool Ready()
    {
        if (!monitor.Busy) return true;
        MessageBox.Show(this, "Trwa odczyt. Poczekaj na zakończenie.");
        return false;
    }
    /// <summary>
    /// Opens the add/edit dialog. p is null when adding, and ip and name are only used as starting
    /// values in that case. monitor.Editing stays true until the dialog and the save have finished,
    /// and the finally block clears it even on an early return.
    /// </summary>
    private void Edit(PrinterTarget? p, string ip = "", string name = "")
    {
        if (!Ready()) return;
        monitor.Editing = true;
        try
        {
            using InputDialog d = new("Drukarka SNMP v2c", ("IPv4", p?.Host ?? ip, false), ("Nazwa", p?.Name ?? name, false),
                ("Klient / grupa", p?.Group ?? "", false), ("Community tylko odczyt (puste = zachowaj)", "", true),
                ("Odbiorca alertów (opcjonalnie)", p?.To ?? "", false));
            if (d.ShowDialog(this) != DialogResult.OK) return;
            // Values keep the order of the dialog fields: 0 IPv4, 1 name, 2 group, 3 community, 4
            // alert recipient. Each value is already trimmed.
            string[] v = d.Values;
            Safe(() =>
            {
                if (!PrinterMonitor.ValidIp(v[0]) || string.IsNullOrWhiteSpace(v[1])) throw new InvalidDataException("Podaj IPv4 i nazwę.");
                if (v[3].Length == 0 && p is null) throw new InvalidDataException("Podaj community SNMP tylko do odczytu.");
                // The host duplicate check skips the target being edited, so saving a printer
                // without changing its IP does not clash with itself.
                if (monitor.Targets.Any(t => t.Host == v[0] && t.Id != p?.Id)) throw new InvalidDataException("Drukarka już istnieje.");
                // A blank community keeps the stored, already encrypted value of the edited
                // printer. New text is encrypted with WindowsSecrets.EncryptHex before it is
                // stored. A new printer with a blank community was already rejected above.
                PrinterTarget t = new(p?.Id ?? Guid.NewGuid().ToString("N"), v[0], v[1], v[2],
                    v[3].Length == 0 ? p?.Community ?? "" : WindowsSecrets.EncryptHex(v[3]), v[4]);
                // The old entry with the same Id is removed and the new one appended, so an edited
                // printer moves to the end of the device list.
                monitor.Save(monitor.Options with { Devices = monitor.Targets.Where(x => x.Id != t.Id).Append(t).ToArray() });
            });
        }
        finally { monitor.Editing = false; }
    }
    private void Remove()
    {
        // Returns without asking if nothing is selected. Returns without saving if the monitor is
        // busy or the user does not confirm with Yes.
        if (Selected is not { } p || !Ready() || MessageBox.Show(this, "Usunąć drukarkę z monitoringu?", "Drukarki", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        Safe(() => monitor.Save(monitor.Options with { Devices = monitor.Targets.Where(t => t.Id != p.Id).ToArray() }));
    }
    /// <summary>
    /// Opens the printer's web panel over plain http with the shell's default handler. The Process
    /// returned by Start may be null, hence the conditional Dispose.
    /// </summary>
    private void Web() { if (Selected is { } p) Safe(() => Process.Start(new ProcessStartInfo("http://" + p.Host) { UseShellExecute = true })?.Dispose()); }
    private void Settings()
    {
        if (!Ready()) return;
        monitor.Editing = true;
        try { using PrinterMailDialog d = new(monitor); d.ShowDialog(this); }
        finally { monitor.Editing = false; }
    }
    private void Scan()
    {
        using LanDialog d = new();
        // If the scanned host has no DNS name, its IP is used as the printer name.
        if (d.ShowDialog(this) == DialogResult.OK && d.Selected is { } h)
            Edit(null, h.Ip, h.Name.Length > 0 ? h.Name : h.Ip);
    }
    private sealed class InputDialog : Form
    {
        private readonly TextBox[] fields;
        /// <summary>
        /// Returns the current text of every field, trimmed, in the order the fields were defined.
        /// </summary>
        public string[] Values => [.. fields.Select(x => x.Text.Trim())];
        public InputDialog(string title, params (string Label, string Value, bool Secret)[] definitions)
        {
            Text = title; Font = new("Segoe UI", 9); StartPosition = FormStartPosition.CenterParent;
            // Each field takes 62 pixels: a label, then a text box 23 pixels lower. For example, 5
            // fields give a client height of 5*62+62 = 372, with the buttons at y = 324.
            ClientSize = new(545, definitions.Length * 62 + 62); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            fields = new TextBox[definitions.Length];
            for (int i = 0; i < definitions.Length; i++)
            {
                var d = definitions[i]; Controls.Add(new Label { Text = d.Label, Location = new(16, 12 + i * 62), AutoSize = true });
                TextBox x = new() { Text = d.Value, UseSystemPasswordChar = d.Secret, Location = new(16, 35 + i * 62), Width = 510 };
                fields[i] = x; Controls.Add(x);
            }
            Button save = new() { Text = "Zapisz", DialogResult = DialogResult.OK, Location = new(330, definitions.Length * 62 + 14), Width = 90 };
            Button cancel = new() { Text = "Anuluj", DialogResult = DialogResult.Cancel, Location = new(435, definitions.Length * 62 + 14), Width = 90 };
            Controls.Add(save); Controls.Add(cancel); AcceptButton = save; CancelButton = cancel;
        }
    }
    private sealed class LanDialog : Form
    {
        private readonly TextBox range = new() { Width = 170 };
        private readonly ListView hosts = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
        private readonly CancellationTokenSource life = new();
        /// <summary>
        /// Non-null only while a scan is running. Run uses it to refuse a second scan, and the
        /// cancel button uses it to stop the current one.
        /// </summary>
        private CancellationTokenSource? active;
        public ScanHost? Selected => hosts.SelectedItems.Count == 1 ? hosts.SelectedItems[0].Tag as ScanHost : null;
        public LanDialog()
        {
            Text = "Skaner LAN — tylko autoryzowane podsieci"; Size = new(810, 500); StartPosition = FormStartPosition.CenterParent; Font = new("Segoe UI", 9);
            range.Text = LanDiscovery.DefaultRange();
            FlowLayoutPanel top = new() { Dock = DockStyle.Top, Height = 48 };
            top.Controls.Add(range);
            top.Controls.Add(Btn("Skanuj", () => _ = Run()));
            top.Controls.Add(Btn("Anuluj skan", () => active?.Cancel()));
            // Closes with OK only when exactly one host is selected, which is the case where
            // Selected returns a host for the caller.
            top.Controls.Add(Btn("Dodaj drukarkę", () => { if (Selected is not null) { DialogResult = DialogResult.OK; Close(); } }));
            top.Controls.Add(Btn("Eksport CSV", Export));
            top.Controls.Add(Btn("Wake-on-LAN", () => _ = Wake()));
            foreach ((string, int) c in new[] { ("IPv4", 130), ("DNS", 260), ("Otwarte porty TCP", 280), ("Podejrzenie drukarki", 150) }) hosts.Columns.Add(c.Item1, c.Item2);
            Controls.Add(hosts); Controls.Add(top);
            FormClosed += (_, _) => life.Cancel();
        }
        /// <summary>
        /// The scan token is linked to the dialog's life token, so closing the dialog also cancels
        /// a running scan. Progress&lt;T&gt; invokes its callback on the UI context it was created
        /// on, so rows are added safely as each host arrives.
        /// </summary>
        private async Task Run()
        {
            if (active is not null) return;
            using CancellationTokenSource ct = CancellationTokenSource.CreateLinkedTokenSource(life.Token); active = ct;
            hosts.Items.Clear();
            try
            {
                await LanDiscovery.Scan(range.Text, ct.Token, new Progress<ScanHost>(h =>
                {
                    if (IsDisposed) return;
                    // A host is marked as a likely printer if its comma-separated port list
                    // includes 515, 631 or 9100.
                    bool printport = h.Ports.Split(',').Select(x => x.Trim()).Any(x => x is "515" or "631" or "9100");
                    hosts.Items.Add(new ListViewItem([h.Ip, h.Name, h.Ports, printport ? "Tak (port druku)" : "—"]) { Tag = h });
                }));
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { if (!IsDisposed) MessageBox.Show(this, e.Message); }
            finally { active = null; }
        }
        private async Task Wake()
        {
            using InputDialog d = new("Wake-on-LAN", ("MAC urządzenia", "", false));
            if (d.ShowDialog(this) != DialogResult.OK) return;
            // Uses the range box together with the MAC address to send the packet. Closing the
            // dialog cancels the send through the life token.
            try { await LanDiscovery.Wake(range.Text, d.Values[0], life.Token); if (!IsDisposed) MessageBox.Show(this, "Wysłano magic packet. Nie potwierdza to uruchomienia urządzenia."); }
            catch (Exception e) { if (!IsDisposed) MessageBox.Show(this, e.Message); }
        }
        private void Export()
        {
            using SaveFileDialog d = new() { Filter = "CSV|*.csv", FileName = "InfraPilot-LAN.csv" };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            // Writes semicolon-separated UTF-8 with a BOM. Only the first three columns are
            // exported, so the printer-guess column is left out.
            File.WriteAllLines(d.FileName, new[] { "IP;DNS;Porty" }.Concat(hosts.Items.Cast<ListViewItem>().Select(x => string.Join(";", x.SubItems.Cast<ListViewItem.ListViewSubItem>().Take(3).Select(y => Csv(y.Text))))), new UTF8Encoding(true));
        }
        /// <summary>
        /// Wraps each value in quotes and doubles any inner quotes. A value starting with = + - or
        /// @ gets a leading apostrophe so spreadsheets treat it as text. For example, =1+2 becomes
        /// "'=1+2" and a"b becomes "a""b".
        /// </summary>
        internal static string Csv(string v) => "\"" + (v.Length > 0 && "=+-@".Contains(v[0]) ? "'" : "") + v.Replace("\"", "\"\"") + "\"";
    }
}
