/*
 * Builds a menu of read-only diagnostic procedures, plus one root-only repair, for an SSH key
 * profile, and shows it in a modal dialog. Which procedures appear depends on the profile's type,
 * platform, user and the admin flag. A diagnostic runs by sending an embedded shell script to the
 * remote "sh -s" over stdin, with a three-minute limit. Its result becomes a text report that can
 * be exported, and the script can be copied into the script library. The repair instead opens an
 * interactive terminal, and only after two confirmations. SelfTest checks these gating rules
 * against a sample root profile.
 */
namespace InfraPilot;

using System.Text;

internal static class LinuxServiceCenter
{
    /// <summary>
    /// Id becomes the script's $1 (see DiagnosticScript). Repair switches the list prefix, the run
    /// button's behaviour and whether the item can be copied.
    /// </summary>
    internal sealed record Procedure(string Id, string Name, string Description, bool Repair = false)
    { public override string ToString() => (Repair ? "[NAPRAWA] " : "[ODCZYT] ") + Name; }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads (Key mode and a listed type) or CanRoot. A
    /// profile that is not in Key mode can therefore still pass, which is why Show checks Mode
    /// again.
    /// </summary>
    internal static bool Supported(Profile p, bool admin) => p.Mode == "Key" && p.Type is "Linux" or "NAS" or "Hypervisor" || SshPlatform.CanRoot(p, admin);
    /// <summary>
    /// Repair requires all five conditions: admin, key auth, type Linux, user root and an empty
    /// platform string.
    /// </summary>
    internal static bool CanRepair(Profile p, bool admin) => admin && p.Mode == "Key" && p.Type == "Linux" && p.User == "root" && p.Platform.Length == 0;
    internal static Procedure[] Procedures(Profile p, bool admin)
    {
        if (!Supported(p, admin)) return [];
        // The ESXi platform gets only this single read-only entry and skips the generic list
        // entirely.
        if (p.Platform == "VMware ESXi") return [new Procedure("esxi", "VMware ESXi", "Wersja, datastore, NFS, maszyny wirtualne. Tylko odczyt.")];
        var items = new List<Procedure> { new("overview", "Szybki przegląd", "Tożsamość hosta, dyski, RAM, usługi i sieć. Brak zmian."),
            new("storage", "Dyski, RAID i ZFS", "Zajętość, inode, partycje, macierze. Bez fsck i bez naprawy."),
            new("smart", "SMART – odczyt", "Maks. 32 wykryte dyski; bez uruchamiania self-testów. Wyniki zależą od kontrolera."),
            new("services", "Usługi i logi", "Uszkodzone jednostki systemd, ostatnie błędy. Logi mogą zawierać dane poufne."),
            new("network", "Sieć i porty", "Adresy, routing, porty nasłuchujące. Nie zmienia zapory."),
            new("docker", "Docker", "Kontenery, stan, wykorzystanie przestrzeni i zasobów. Bez restartu i prune.")
        };
        if (p.Type == "NAS") items.Add(new("nas", "NAS – przegląd", "DSM/QTS: dyski, RAID, wersja, wykrywanie SMART; narzędzia zależą od modelu."));
        if (p.Platform == "Proxmox VE" || p.Type == "Hypervisor") items.Add(new("pve", "Proxmox VE", "VM, LXC, storage, quorum, RAID i ZFS. Brak zmian."));
        // A Hypervisor with an empty platform gets both hypervisor entries, while one with the
        // Proxmox platform gets only "pve".
        if (p.Type == "Hypervisor" && p.Platform.Length == 0) items.Add(new("esxi", "VMware ESXi", "Wersja, datastore, NFS, maszyny wirtualne. Tylko odczyt."));
        if (p.Type == "Linux") items.Add(new("packages", "APT / dpkg – diagnostyka", "Audit, symulacja apt-get check, lista aktualizacji z cache. Bez instalacji."));
        // The repair entry is appended last, so for other profiles index 0 stays "overview", which
        // SelfTest relies on.
        if (CanRepair(p, admin)) items.Add(new("dpkg-repair", "Debian – dokończ konfigurację dpkg", "Tylko root na zwykłym Debianie/Ubuntu. Pakiety mogą restartować usługi. Wymaga aktualnej kopii i okna serwisowego; brak rollbacku.", true));
        return items.ToArray();
    }
    /// <summary>
    /// Loads an embedded resource under the "InfraPilot.Assets." prefix and throws if it is
    /// missing. CRLF is normalised to LF so the remote shell never sees stray carriage returns.
    /// </summary>
    static string Resource(string name)
    { using var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("InfraPilot.Assets." + name) ?? throw new InvalidDataException("Brak skryptu serwisowego: " + name); using var r = new StreamReader(s); return r.ReadToEnd().Replace("\r\n", "\n"); }
    /// <summary>
    /// The remote shell reads the script from stdin, so the "set -- id" prefix supplies the
    /// positional argument. For example, overview yields "set -- overview\n" followed by the
    /// script.
    /// </summary>
    internal static string DiagnosticScript(Procedure procedure) => "set -- " + procedure.Id + "\n" + Resource("service-linux.sh");
    /// <summary>
    /// POSIX single-quoting: each ' becomes '"'"' (close, double-quoted quote, reopen), so it's
    /// becomes 'it'"'"'s'.
    /// </summary>
    static string Quote(string s) => "'" + s.Replace("'", "'\"'\"'") + "'";
    internal static bool SelfTest()
    {
        // Catalog.Parse builds the sample profile from header lines, and a null result fails the
        // test by throwing.
        var p = Catalog.Parse("test", ["Mode: Key", "Host: 192.0.2.1", "Port: 22", "User: root", "Device: Linux"]) ?? throw new InvalidDataException();
        return Supported(p, true) && CanRepair(p, true) && !CanRepair(p, false) && !CanRepair(p with { Type = "NAS" }, true)
         && !Supported(p with { Mode = "RDP" }, true) && !Procedures(p, false).Any(x => x.Repair)
         && Procedures(p with { Type = "Hypervisor", Platform = "VMware ESXi" }, true).Single().Id == "esxi"
         && DiagnosticScript(Procedures(p, true)[0]).StartsWith("set -- overview\n", StringComparison.Ordinal)
         && Resource("service-dpkg-repair.sh").Contains("dpkg --configure -a");
    }
    public static void Show(Form owner, Profile p, CancellationToken life)
    {
        // Supported alone can succeed through CanRoot without Key mode, hence the explicit Mode
        // check.
        if (p.Mode != "Key" || !Supported(p, true)) throw new InvalidOperationException("Service Center wymaga zweryfikowanego profilu SSH z kluczem.");
        var items = Procedures(p, true);
        // The form is created outside the try so the finally can always dispose it after
        // ShowDialog returns.
        var form = new Form { Text = "InfraPilot – Linux Service Center", Width = 1050, Height = 690, MinimumSize = new Size(780, 510), StartPosition = FormStartPosition.CenterParent };
        try
        {
        var target = $"{p.Group} / {p.Name} | {p.User}@{p.Host}:{p.Port}";
        var label = new Label { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8), Text = "CEL: " + target, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        var picker = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        foreach (var x in items) picker.Items.Add(x);
        // Size is set before the splitter distance and minimum panel sizes so the undocked control
        // is wide enough to accept them.
        var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1010, 530), SplitterDistance = 300, Panel1MinSize = 200, Panel2MinSize = 350 };
        split.Panel1.Controls.Add(picker);
        var desc = new Label { Dock = DockStyle.Top, Height = 62, Padding = new Padding(8) };
        // MaxLength 0 lifts the TextBox's default length cap, since reports can be large.
        var output = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 10), MaxLength = 0 };
        // The Fill control is added before the Top label so docking gives desc the top strip and
        // output the rest; the same order holds for split, bar and label below.
        split.Panel2.Controls.Add(output); split.Panel2.Controls.Add(desc);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(5), WrapContents = false, AutoScroll = true };
        Button B(string text) { var b = new Button { Text = text, AutoSize = true, Height = 32 }; bar.Controls.Add(b); return b; }
        var run = B("Uruchom"); var cancel = B("Przerwij oczekiwanie"); var copy = B("Do biblioteki…"); var save = B("Eksport raportu TXT"); var close = B("Zamknij");
        // State shared by every handler: active is the running wait's token source, busy blocks
        // re-entry, and report is what export writes.
        CancellationTokenSource? active = null; bool busy = false; string report = "";
        void Update()
        {
            var item = picker.SelectedItem as Procedure; desc.Text = item?.Description ?? "Wybierz procedurę.";
            // While busy, only the cancel button stays usable. Copy is never enabled for a repair
            // item, and export needs a non-empty report.
            run.Enabled = !busy && item != null; run.Text = item?.Repair == true ? "Napraw w terminalu…" : "Uruchom diagnostykę"; cancel.Enabled = busy; copy.Enabled = !busy && item != null && !item.Repair; save.Enabled = !busy && report.Length > 0; picker.Enabled = !busy; close.Enabled = !busy;
        }
        picker.SelectedIndexChanged += (_, _) => Update();
        copy.Click += (_, _) =>
        {
            try { if (picker.SelectedItem is Procedure item && !item.Repair)
                {
                    var name = NativeScripts.Ask(form, "Nazwa skryptu w bibliotece", item.Name);
                    if (string.IsNullOrWhiteSpace(name)) return;
                    var script = new SavedScript(Guid.NewGuid().ToString("N"), name.Trim(), item.Description, DiagnosticScript(item));
                    // The whole library is read, extended with the new entry under a fresh GUID id
                    // and saved back.
                    NativeScripts.Save([.. NativeScripts.Read(), script]);
                    MessageBox.Show(form, "Zapisano kopię skryptu diagnostycznego w bibliotece. Możesz go edytować. Własne skrypty nie są objęte gwarancją trybu odczytu.", "Biblioteka");
                } } catch (Exception ex) { MessageBox.Show(form, ex.Message, "Service Center"); }
        };
        save.Click += (_, _) => {
            // No is the default button, so pressing Enter does not export.
            try { if (report.Length == 0) return; if (MessageBox.Show(form, "Raport może zawierać IP, nazwy hostów i poufne logi. Zapisać jako nieszyfrowany plik TXT?", "Eksport", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                using var dlg = new SaveFileDialog { Filter = "Raport tekstowy|*.txt", FileName = "InfraPilot-Service-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt" };
                // UTF8Encoding(true) writes a byte-order mark at the start of the file.
                if (dlg.ShowDialog(form) == DialogResult.OK) File.WriteAllText(dlg.FileName, report, new UTF8Encoding(true)); }
            catch (Exception ex) { MessageBox.Show(form, ex.Message, "Eksport"); }
        };
        // This only cancels the local wait. The button is disabled at once and is re-enabled by
        // Update in the run handler's finally.
        cancel.Click += (_, _) => { active?.Cancel(); cancel.Enabled = false; };
        close.Click += (_, _) => form.Close();
        // Closing while busy is refused but triggers cancellation, so a second close attempt is
        // needed after the run finishes.
        form.FormClosing += (_, e) => { if (busy) { e.Cancel = true; active?.Cancel(); } };
        run.Click += async (_, _) =>
        {
            if (busy || picker.SelectedItem is not Procedure item) return;
            try
            {
                if (item.Repair) {
                    // Rechecked here because the list reflects admin=true.
                    if (!CanRepair(p, true)) throw new InvalidOperationException("Operacja niedozwolona dla tego profilu.");
                    if (MessageBox.Show(form, "CEL: " + target + "\r\n\r\nPotwierdź aktualną kopię serwera i okno serwisowe. dpkg może restartować usługi. Nie ma automatycznego rollbacku. Kontynuować?", "Naprawa Debian", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    // The host must be retyped exactly; a mismatch or a cancelled prompt aborts
                    // without any message.
                    if (NativeScripts.Ask(form, "Wpisz dokładnie adres hosta: " + p.Host) != p.Host) return;
                    // The repair script runs in an interactive terminal with nothing captured, so
                    // the report only records that it was launched.
                    NativeClients.OpenTerminal(p, "sh -c " + Quote(Resource("service-dpkg-repair.sh")));
                    report = DateTimeOffset.Now.ToString("o") + "\r\nCEL: " + target + "\r\nUruchomiono terminal naprawy. Wynik nieznany; sprawdź terminal i powtórz diagnostykę APT."; output.Text = report;
                    return;
                }
                // The linked source cancels on the dialog's life token, the cancel button or after
                // three minutes. busy is set before the await so Update locks the controls.
                busy = true; using var scope = CancellationTokenSource.CreateLinkedTokenSource(life); active = scope; scope.CancelAfter(TimeSpan.FromMinutes(3)); report = ""; output.Text = "Trwa odczyt…"; Update();
                var (code, text) = await NativeClients.Remote(p, "sh -s", Encoding.UTF8.GetBytes(DiagnosticScript(item)), scope.Token);
                // Exit 0 means no reported errors, 3 means partial failures or skipped commands,
                // and any other code is treated as an execution or SSH failure.
                var meaning = code == 0 ? "Polecenia zakończone bez zgłoszonych błędów (nie jest to ocena zdrowia)." : code == 3 ? "Część poleceń zwróciła błędy lub została pominięta. Sprawdź raport." : "Błąd wykonania lub SSH: " + code;
                report = $"{DateTimeOffset.Now:o}\r\nCEL: {target}\r\n{item.Name}\r\nExit: {code} | {meaning}\r\nWynik ograniczony do ostatnich 256 Ki znaków każdego strumienia.\r\n\r\n{text}";
                output.Text = report;
            }
            catch (OperationCanceledException) { report = $"{DateTimeOffset.Now:o}\r\nCEL: {target}\r\nPrzerwano lokalne oczekiwanie lub upłynął limit 3 minut. Zdalne polecenie może jeszcze działać."; output.Text = report; }
            catch (Exception ex) { report = $"{DateTimeOffset.Now:o}\r\nCEL: {target}\r\nBłąd: {ex.Message}"; output.Text = report; }
            finally { active = null; busy = false; if (!form.IsDisposed) Update(); }
        };
        form.Controls.Add(split); form.Controls.Add(bar); form.Controls.Add(label);
        // Selecting index 0 fires SelectedIndexChanged and so runs Update. The explicit Update
        // after it covers an empty list.
        if (picker.Items.Count > 0) picker.SelectedIndex = 0;
        Update(); form.ShowDialog(owner);
        }
        finally { form.Dispose(); }
    }
}
