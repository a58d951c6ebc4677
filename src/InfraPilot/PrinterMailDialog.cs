/*
 * A Windows Forms dialog edits the printer-monitoring thresholds and alert mail settings of a
 * PrinterMonitor, and writes them back through monitor.Save. Its controls are filled from
 * monitor.Options and monitor.Mail. The OAuth client secret and refresh token are held in private
 * strings, which Import and SignIn replace. Save and Test each build a PrinterMailOptions through
 * ReadMail. A shared busy flag stops other actions while the async sign-in or test is running.
 * Closing the dialog while busy cancels the shared token instead of closing.
 */
using System.Net.Sockets;
using System.Text;

namespace InfraPilot;

sealed class PrinterMailDialog : Form
{
    private readonly PrinterMonitor monitor;
    private readonly CheckBox enabled = new() { Text = "Monitoruj automatycznie i wysyłaj alerty", AutoSize = true };
    private readonly NumericUpDown interval = new() { Minimum = 1, Maximum = 1440, Width = 90 };
    private readonly NumericUpDown warning = new() { Minimum = 1, Maximum = 100, Width = 90 };
    private readonly NumericUpDown critical = new() { Minimum = 1, Maximum = 100, Width = 90 };
    private readonly NumericUpDown port = new() { Minimum = 1, Maximum = 65535, Width = 90 };
    private readonly ComboBox mode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210 };
    private readonly TextBox host = new() { Width = 350 }, from = new() { Width = 350 }, to = new() { Width = 350 }, login = new() { Width = 350 }, password = new() { Width = 350, UseSystemPasswordChar = true }, clientId = new() { Width = 350 };
    private readonly Label oauthState = new() { AutoSize = true }, status = new() { Dock = DockStyle.Bottom, Height = 40 };
    /// <summary>
    /// oauthClientId records which client ID the secret and token belong to. ShowOAuth, SignIn and
    /// ReadMail accept the token only while the trimmed Client ID textbox still equals it.
    /// </summary>
    private string oauthSecret, refreshToken, oauthClientId;
    /// <summary>
    /// FormClosing cancels this while an operation is busy, so an awaited SignIn or Send can stop.
    /// It is disposed on FormClosed.
    /// </summary>
    private readonly CancellationTokenSource life = new();
    /// <summary>
    /// Only SignIn and Test set this, around their awaits. Import, Save, local disconnect and the
    /// other async action return early while it is true.
    /// </summary>
    private bool busy;
    private readonly FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 46, WrapContents = false };
    public PrinterMailDialog(PrinterMonitor m)
    {
        monitor = m;
        var options = m.Options;
        var mail = m.Mail;
        oauthSecret = mail.ClientSecret;
        refreshToken = mail.RefreshToken;
        oauthClientId = mail.ClientId;
        Text = "Drukarki — alerty i poczta";
        Size = new(780, 730);
        MinimumSize = new(670, 600);
        StartPosition = FormStartPosition.CenterParent;
        Font = new("Segoe UI", 9);
        enabled.Checked = options.Enabled;
        // Clamping keeps stored values inside the NumericUpDown ranges, because assigning an
        // out-of-range Value throws. For example, a stored 0 minutes shows as 1.
        interval.Value = Math.Clamp(options.Minutes, 1, 1440);
        warning.Value = Math.Clamp(options.Warning, 1, 100);
        critical.Value = Math.Clamp(options.Critical, 1, 100);
        port.Value = Math.Clamp(mail.Port, 1, 65535);
        mode.Items.AddRange(["SMTP", "Gmail OAuth"]);
        // Any stored mode other than exactly "Gmail OAuth" is shown as SMTP.
        mode.SelectedItem = mail.Mode == "Gmail OAuth" ? "Gmail OAuth" : "SMTP";
        host.Text = mail.Host; from.Text = mail.From; to.Text = mail.To; login.Text = mail.Login; clientId.Text = mail.ClientId;
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new(14) };
        grid.ColumnStyles.Add(new(SizeType.Absolute, 225)); grid.ColumnStyles.Add(new(SizeType.Percent, 100));
        Row("Monitoring", enabled); Row("Interwał (minuty)", interval); Row("Niski poziom (%)", warning); Row("Krytyczny poziom (%)", critical);
        Row("Metoda wysyłki", mode); Row("Nadawca / konto Gmail", from); Row("Odbiorcy (;)", to); Row("SMTP serwer", host); Row("SMTP port STARTTLS", port);
        Row("SMTP login", login); Row("Hasło (puste = zachowaj)", password); Row("Google OAuth Client ID", clientId); Row("Google OAuth", oauthState);
        var oauthButtons = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Width = 380 };
        oauthButtons.Controls.Add(Btn("Import JSON klienta", Import));
        oauthButtons.Controls.Add(Btn("Zaloguj Google", () => _ = SignIn()));
        // This clears the token only in memory. The change is persisted only if Save is used
        // afterwards.
        oauthButtons.Controls.Add(Btn("Rozłącz lokalnie", () => { if (busy) return; refreshToken = ""; ShowOAuth(); }));
        Row("Google Desktop app", oauthButtons);
        Row("Informacja", new Label { AutoSize = true, MaximumSize = new(380, 0), Text = "SMTP wymaga STARTTLS. Gmail OAuth wymaga własnego klienta Desktop app i włączonego Gmail API. Token oraz hasło są szyfrowane DPAPI. Monitoring działa tylko podczas pracy Admina." });
        buttons.Controls.Add(Btn("Zapisz", Save));
        buttons.Controls.Add(Btn("Wyślij test", () => _ = Test()));
        buttons.Controls.Add(Btn("Anuluj / zamknij", () => Close()));
        Controls.Add(grid); Controls.Add(status); Controls.Add(buttons);
        // Cancelling the close while busy lets the running await reach its catch and finally
        // blocks, which reset busy, before the user closes again.
        FormClosing += (_, e) => { if (busy) { e.Cancel = true; life.Cancel(); status.Text = "Anulowanie operacji…"; } };
        FormClosed += (_, _) => life.Dispose();
        ShowOAuth();

        void Row(string title, Control c)
        {
            // Each call appends one auto-sized row, with the title label in column 0 and the
            // control in column 1.
            int r = grid.RowCount++; grid.RowStyles.Add(new(SizeType.AutoSize));
            grid.Controls.Add(new Label { Text = title, AutoSize = true, Margin = new(3, 10, 3, 7) }, 0, r);
            c.Margin = new(3, 6, 3, 6); grid.Controls.Add(c, 1, r);
        }
    }
    private Button Btn(string name, Action a) { var b = new Button { Text = name, AutoSize = true, Height = 32 }; UiTheme.Style(b, ""); b.Click += (_, _) => a(); return b; }
    /// <summary>
    /// Editing the Client ID text after an import shows the unauthorized text, even while a token
    /// is held.
    /// </summary>
    private void ShowOAuth() => oauthState.Text = refreshToken.Length > 0 && clientId.Text.Trim() == oauthClientId ? "Token zapisany / uzyskany" : "Brak autoryzacji";
    private void Import()
    {
        if (busy) return;
        try
        {
            using var f = new OpenFileDialog { Filter = "Google OAuth JSON|*.json" };
            if (f.ShowDialog(this) != DialogResult.OK) return;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(f.FileName));
            var installed = doc.RootElement.GetProperty("installed");
            var id = installed.GetProperty("client_id").GetString() ?? ""; var secret = installed.GetProperty("client_secret").GetString() ?? "";
            // Only the "installed" section with a client ID ending in the Google suffix and a
            // nonempty secret is accepted. Any parse error or missing property ends in the catch
            // with one generic message.
            if (!id.EndsWith(".apps.googleusercontent.com", StringComparison.Ordinal) || secret.Length == 0) throw new InvalidDataException("Nieprawidłowy klient Desktop app.");
            // A newly imported client clears the old refresh token, so the user must sign in
            // again. The secret is kept in its WindowsSecrets.EncryptHex form.
            clientId.Text = id; oauthClientId = id; oauthSecret = WindowsSecrets.EncryptHex(secret); refreshToken = ""; ShowOAuth();
        }
        catch (Exception) { status.Text = "Nie udało się odczytać JSON klienta Desktop app."; }
    }
    private async Task SignIn()
    {
        if (busy) return;
        // Sign-in needs an imported secret whose client ID still matches the textbox.
        if (clientId.Text.Trim() != oauthClientId || oauthSecret.Length == 0) { status.Text = "Zaimportuj JSON klienta Desktop app."; return; }
        busy = true; status.Text = "Zaloguj się w przeglądarce (limit 3 min)…";
        // The new token lives only in the field until Save persists it, which is why the status
        // asks the user to save.
        try { refreshToken = await PrinterMail.SignIn(oauthClientId, oauthSecret, life.Token); status.Text = "Google: autoryzacja uzyskana. Zapisz ustawienia."; ShowOAuth(); }
        catch (OperationCanceledException) { status.Text = "Logowanie anulowane lub przekroczono limit."; }
        catch (Exception ex) { status.Text = ex.Message; }
        finally { busy = false; }
    }
    private PrinterMailOptions ReadMail()
    {
        var old = monitor.Mail;
        var selectedMode = mode.SelectedItem as string ?? "SMTP";
        // This throws for Gmail OAuth without a matching token. Save and Test show the message in
        // the status label.
        if (selectedMode == "Gmail OAuth" && (clientId.Text.Trim() != oauthClientId || refreshToken.Length == 0)) throw new InvalidDataException("Najpierw zaloguj Google OAuth.");
        // An empty password box keeps the stored encrypted password; otherwise the new text is
        // encrypted. The client ID and secret come from the fields, not from the textbox.
        return new(selectedMode, host.Text.Trim(), (int)port.Value, from.Text.Trim(), to.Text.Trim(), login.Text.Trim(), password.Text.Length == 0 ? old.Password : WindowsSecrets.EncryptHex(password.Text), oauthClientId, oauthSecret, refreshToken);
    }
    private void Save()
    {
        if (busy) return;
        // These checks run only when monitoring is enabled. From must parse as a MailAddress.
        // Recipients are required unless every target has its own To, and an empty target list
        // also passes that check. SMTP needs a host and refuses port 465. The options are then
        // saved as a copy made with "with", and the dialog closes with OK.
        try { var mail = ReadMail(); if (enabled.Checked) { _ = new System.Net.Mail.MailAddress(mail.From); if (mail.To.Length == 0 && !monitor.Targets.All(x => x.To.Length > 0)) throw new InvalidDataException("Podaj odbiorców alertów."); if (mail.Mode == "SMTP" && (mail.Host.Length == 0 || mail.Port == 465)) throw new InvalidDataException("Podaj serwer SMTP z STARTTLS (np. port 587)."); } monitor.Save(monitor.Options with { Enabled = enabled.Checked, Minutes = (int)interval.Value, Warning = (int)warning.Value, Critical = (int)critical.Value, Mail = mail }); DialogResult = DialogResult.OK; Close(); }
        catch (Exception ex) { status.Text = ex.Message; }
    }
    private async Task Test()
    {
        if (busy) return; busy = true; status.Text = "Wysyłanie testu…";
        // The test uses the unsaved settings and the recipients typed in the dialog, so a
        // configuration can be tried before Save.
        try { var mail = ReadMail(); await PrinterMail.Send(mail, mail.To, "InfraPilot | test alertów drukarek", "Test konfiguracji poczty InfraPilot. Nie jest to alarm drukarki.", life.Token); status.Text = "Test wysłany."; }
        catch (OperationCanceledException) { status.Text = "Anulowano."; }
        catch (Exception ex) { status.Text = "Test nieudany: " + ex.GetType().Name + " — " + ex.Message; }
        finally { busy = false; }
    }
}
