/*
 * A Windows Forms dialog collects or edits a connection profile, and callers read the result
 * through its read-only properties after it closes. The constructor builds one of three layouts: a
 * short rename form, an edit form, or a full add form. In the add form, choosing a protocol runs a
 * local Apply routine that resets port, device type, login, key storage and the checkboxes to
 * defaults for that protocol. The edit layout reads its initial values from the given profile.
 * Other parameters can lock the protocol or prefill the add form.
 */
using System.Formats.Asn1;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace InfraPilot;

internal sealed record SavedScript(string Id, string Name, string Description, string Code);

internal sealed class NativeProfileDialog : Form
{
    readonly ComboBox protocol = new() { DropDownStyle = ComboBoxStyle.DropDownList }, group = new() { DropDownStyle = ComboBoxStyle.DropDown }, device = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox host = new(), port = new(), user = new(), label = new(), desc = new(), location = new();
    readonly ComboBox keyStorage = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox rootMethod = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly CheckBox disablePasswords = new() { Text = "Po zapisie klucza: zapytaj o blokadę haseł SSH", AutoSize = true };
    readonly CheckBox nasKey = new() { Text = "Wdróż i przetestuj klucz ED25519 na koncie NAS", AutoSize = true };
    readonly CheckBox credentials = new() { Text = "Po zapisie skonfiguruj login / hasło w sejfie", AutoSize = true };
    internal string KeyStorage => keyStorage.SelectedItem as string ?? "Vault";
    internal string RootMethod => rootMethod.SelectedItem as string ?? "su";
    internal bool DisablePasswords => disablePasswords.Checked;
    /// <summary>
    /// True only when the box is ticked and the device text names a NAS platform, so a leftover
    /// tick from another selection has no effect.
    /// </summary>
    internal bool InstallNasKey => nasKey.Checked && SshPlatform.IsNas(Platform);
    static string DefaultType(string mode) => mode is "Password" ? "Hypervisor" : mode is "RDP" ? "Windows" : mode is "RustDesk" or "VNC" ? "Computer" : mode is "HTTP" or "HTTPS" ? "WWW" : mode == "WinBox" ? "MikroTik" : "Linux";
    /// <summary>
    /// Gives the port that Apply writes into the port box. For example, "HTTPS" gives 443, and any
    /// mode not listed gives 22. Apply disables the port box for RustDesk.
    /// </summary>
    static int DefaultPort(string mode) => mode is "RDP" ? 3389 : mode == "VNC" ? 5900 : mode == "RustDesk" ? 1 : mode == "HTTP" ? 80 : mode == "HTTPS" ? 443 : mode == "WinBox" ? 8291 : 22;
    /// <summary>
    /// Collapses the password-based SSH label and every platform name into "Password"; any other
    /// label, including "SSH — klucz", is returned as shown.
    /// </summary>
    internal string Mode
    {
        get
        {
            var x = protocol.SelectedItem as string ?? "SSH — klucz";
            return x is "SSH — login i hasło" || SshPlatform.Names.Contains(x) ? "Password" : x;
        }
    }
    internal string GroupName => group.Text.Trim();
    /// <summary>
    /// Empty unless the device box text exactly matches a platform name, so Device and
    /// InstallNasKey can test the length or call IsNas on it.
    /// </summary>
    internal string Platform => SshPlatform.Names.Contains(device.Text) ? device.Text : "";
    internal string Device => Platform.Length > 0 ? SshPlatform.Device(Platform) : device.SelectedItem as string ?? "Linux";
    internal string Host => host.Text.Trim();
    internal string User => user.Text.Trim();
    internal string LabelText => label.Text.Trim();
    internal string Description => desc.Text.Trim();
    internal string LocationText => location.Text.Trim();
    internal bool StoreCredentials => credentials.Checked;
    /// <summary>
    /// Text that is not a number, including an empty box, gives 0 instead of throwing.
    /// </summary>
    internal int Port => int.TryParse(port.Text, out var x) ? x : 0;
    internal NativeProfileDialog(IEnumerable<string> groups, string preferred, string fixedMode = null, Profile edit = null, bool rename = false, Profile seed = null)
    {
        // The window height depends on the layout: 165 for rename, 285 for edit, and 680 for add,
        // which shows the most rows.
        Text = edit is not null ? rename ? "Zmień nazwę (F2)" : "Edytuj profil" : "Dodaj profil"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = ShowInTaskbar = false; Font = new("Segoe UI", 9F); ClientSize = new(570, rename ? 165 : edit is not null ? 285 : 680);
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(16), ColumnCount = 2, AutoScroll = true }; panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 142)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); Controls.Add(panel);
        List<string> modes = ["SSH — klucz", "SSH — login i hasło"]; modes.AddRange(SshPlatform.Names); modes.AddRange(["RDP", "VNC", "RustDesk", "HTTPS", "HTTP", "WinBox"]); protocol.Items.AddRange(modes.Cast<object>().ToArray()); device.Items.AddRange(NativeCatalog.DeviceTypes.Cast<object>().ToArray());
        // Caller groups are merged with "JALLENO", duplicates are removed ignoring case, and the
        // list is sorted. "JALLENO" is also the fallback group text on the next line.
        group.Items.AddRange(groups.Append("JALLENO").Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).Cast<object>().ToArray());
        group.AutoCompleteMode = AutoCompleteMode.SuggestAppend; group.AutoCompleteSource = AutoCompleteSource.ListItems; group.MaxLength = 64; group.Text = preferred.Length > 0 ? preferred : "JALLENO";
        label.MaxLength = 200; desc.MaxLength = 1000; location.MaxLength = 1000; host.MaxLength = 2048; user.MaxLength = 128; port.MaxLength = 5;
        if (edit is not null)
        {
            label.Text = edit.Name; desc.Text = edit.Description; location.Text = edit.Location; group.Text = edit.Group;
            // Platform names are added to the device list only for these profiles, so the
            // selection on the next line can match a stored platform name.
            if (edit.Mode == "Password" || SshPlatform.NasKey(edit)) device.Items.AddRange(SshPlatform.Names.Cast<object>().ToArray());
            // The stored platform comes first. Failing that, a type known to the catalog is used,
            // and anything else falls back to "Inne SSH".
            device.SelectedItem = edit.Platform.Length > 0 ? edit.Platform : NativeCatalog.DeviceTypes.Contains(edit.Type) ? edit.Type : "Inne SSH";
            if (SshPlatform.NasKey(edit)) device.Enabled = false;
            // The group can be changed only for RustDesk profiles whose credential storage is not
            // "Local" (compared ignoring case). All other edited profiles keep their group.
            group.Enabled = edit.Mode == "RustDesk" && !edit.CredentialStorage.Equals("Local", StringComparison.OrdinalIgnoreCase);
            Row(panel, "Nazwa", label);
            if (rename) Row(panel, "Adres / ID", new Label { Text = edit.Address, AutoEllipsis = true });
            else { Row(panel, "Opis", desc); Row(panel, "Lokalizacja", location); Row(panel, "Typ urządzenia", device); Row(panel, "Grupa", group); Row(panel, "Adres / ID", new Label { Text = edit.Address, AutoEllipsis = true }); }
        }
        else
        {
            Row(panel, "Protokół", protocol); Row(panel, "IP / DNS / URL / ID", host); Row(panel, "Port", port); Row(panel, "Login", user); Row(panel, "Grupa", group); Row(panel, "Nazwa", label); Row(panel, "Opis", desc); Row(panel, "Lokalizacja", location); Row(panel, "Typ urządzenia", device); Row(panel, "Poświadczenia", credentials);
            keyStorage.Items.AddRange(["Vault", "Local", "Manual"]); keyStorage.SelectedItem = "Vault";
            rootMethod.Items.AddRange(["su", "sudo", "root"]); rootMethod.SelectedIndex = 0;
            // While a NAS platform is selected, the key-storage choice follows the NAS key
            // checkbox.
            Row(panel, "Magazyn klucza", keyStorage); Row(panel, "Klucz NAS", nasKey); nasKey.CheckedChanged += (_, _) => { if (SshPlatform.IsNas(Platform)) keyStorage.Enabled = nasKey.Checked; }; Row(panel, "Przejście na root", rootMethod); Row(panel, "Polityka SSH", disablePasswords);
            var hint = new Label { AutoEllipsis = false, ForeColor = Color.DimGray };
            Row(panel, "Tryb platformy", hint);
            // Overwrites the port, device, login, credential and policy fields on every protocol
            // change, so anything typed before the change is lost.
            void Apply()
            {
                var m = Mode; var selectedLabel = protocol.SelectedItem as string ?? ""; var nas = SshPlatform.Names.Contains(selectedLabel);
                if (nas && !device.Items.Contains(selectedLabel)) device.Items.Add(selectedLabel);
                var ssh = m == "SSH — klucz";
                // For NAS platforms, "Manual" is removed from the storage list. The selection
                // moves to "Vault" first so it does not point at a removed item. For other
                // protocols, "Manual" is added back if it is missing.
                if (SshPlatform.IsNas(selectedLabel))
                {
                    if (keyStorage.SelectedItem as string == "Manual") keyStorage.SelectedItem = "Vault";
                    keyStorage.Items.Remove("Manual");
                }
                else if (!keyStorage.Items.Contains("Manual")) keyStorage.Items.Add("Manual");
                // Example: picking "RDP" gives Mode "RDP", port 3389 and device "Windows". Picking
                // a platform name gives port 22 and selects that platform as the device.
                port.Text = DefaultPort(m).ToString(CultureInfo.InvariantCulture); device.SelectedItem = nas ? selectedLabel : DefaultType(m); port.Enabled = m != "RustDesk"; host.Enabled = true;
                // Setting nasKey.Checked fires its handler, which reads Platform from the device
                // text set just above. keyStorage.Enabled is then set explicitly afterwards. The
                // NAS key box is ticked by default only for "Synology DSM".
                user.Enabled = m is not "RustDesk" and not "VNC"; group.Enabled = true; label.Enabled = true; desc.Enabled = true; location.Enabled = true; device.Enabled = !ssh && !nas; credentials.Enabled = !ssh; nasKey.Enabled = SshPlatform.IsNas(selectedLabel); nasKey.Text = selectedLabel == "Synology DSM" ? "Wdróż i przetestuj klucz ED25519 root" : "Wdróż i przetestuj klucz ED25519 na koncie NAS"; nasKey.Checked = selectedLabel == "Synology DSM"; keyStorage.Enabled = ssh || nasKey.Checked; rootMethod.Enabled = ssh; disablePasswords.Enabled = ssh;
                credentials.Checked = m is "Password" or "RDP"; disablePasswords.Checked = false;
                hint.Text = nas ? selectedLabel switch { "Synology DSM" => "Klucz root przez sudo -i; konto awaryjne zachowane.", "QNAP QTS / QuTS hero" => "Opcjonalny klucz własnego konta; bez zmian SSH.", _ => "Bez zmian konfiguracji SSH i kluczy klastra." } : ssh ? "Automatyczne wdrożenie tylko dla standardowego Linux." : "Bez zmian konfiguracji serwera.";
                // Default logins are tried in order: a NAS platform gets its platform-specific
                // login, key-based SSH gets "admin", password mode gets "root", and RustDesk and
                // VNC clear the box.
                if (nas) user.Text = SshPlatform.InitialLogin(selectedLabel, true);
                else if (ssh) user.Text = "admin";
                else if (m == "Password") user.Text = "root";
                else if (m is "RustDesk" or "VNC") user.Clear();
            }
            // Platform names are removed from the device list first, so after Apply re-adds the
            // current one, the list holds at most one platform name.
            protocol.SelectedIndexChanged += (_, _) => { foreach (var name in SshPlatform.Names) if (device.Items.Contains(name)) device.Items.Remove(name); Apply(); };
            // Setting the selection fires the handler above, which runs Apply once to fill in the
            // defaults. "Password" maps to the login-and-password label. If the selection does not
            // match an item, index 0 is used instead.
            protocol.SelectedItem = fixedMode == "Password" ? "SSH — login i hasło" : fixedMode ?? "SSH — klucz"; if (protocol.SelectedIndex < 0) protocol.SelectedIndex = 0; if (fixedMode is not null) protocol.Enabled = false;
            // The seed is applied after Apply so those defaults do not overwrite it. The host is
            // not copied in RustDesk mode.
            if (seed is not null) { group.Text = seed.Group; label.Text = seed.Name; desc.Text = seed.Description; location.Text = seed.Location; if (Mode != "RustDesk") host.Text = seed.Host; }
        }
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var ok = new Button { Text = "Dalej / zapisz", AutoSize = true, DialogResult = DialogResult.OK }; var cancel = new Button { Text = "Anuluj", AutoSize = true, DialogResult = DialogResult.Cancel }; buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
        // The button row is added after every field row and spans both columns. AcceptButton and
        // CancelButton let Enter and Esc close the dialog with the buttons' DialogResult.
        var row = panel.RowCount++; panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); panel.Controls.Add(buttons, 0, row); panel.SetColumnSpan(buttons, 2); AcceptButton = ok; CancelButton = cancel;
    }
    /// <summary>
    /// RowCount++ returns the old count, which becomes the new row's index. Each call adds a
    /// 34-pixel row with the caption in column 0 and the control filling column 1.
    /// </summary>
    static void Row(TableLayoutPanel panel, string caption, Control c) { var row = panel.RowCount++; panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); panel.Controls.Add(new Label { Text = caption, Anchor = AnchorStyles.Left, AutoSize = true }, 0, row); c.Dock = DockStyle.Fill; c.Margin = new(3, 3, 3, 5); panel.Controls.Add(c, 1, row); }
    /// <summary>
    /// Applies the same rule as the nasKey handler: key storage is enabled only when a NAS platform
    /// has its key box ticked.
    /// </summary>
    void PlatformChanged(object _, EventArgs __) { if (SshPlatform.IsNas(Platform)) keyStorage.Enabled = nasKey.Checked; }
}
