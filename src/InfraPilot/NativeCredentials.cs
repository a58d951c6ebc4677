using System.Diagnostics;

namespace InfraPilot;

// Login / hasło: the dialog, and handing a stored password to Remote Desktop (cmdkey) or PuTTY without a command line.
static class NativeCredentials
{
    // An empty password keeps the stored one (SaveCredentialsCore); "None" detaches the stored credentials.
    internal static (string User, string Store, string Password)? Dialog(Form owner, Profile p)
    {
        using var f = new Form { Text = "Login / hasło – " + p.Name, ClientSize = new(440, 178), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var user = new TextBox { Left = 140, Top = 14, Width = 285, Text = p.User, MaxLength = 128 };
        var store = new ComboBox { Left = 140, Top = 48, Width = 285, DropDownStyle = ComboBoxStyle.DropDownList };
        store.Items.AddRange(["Local", "Vault", "None"]);
        store.SelectedItem = p.CredentialStorage is "Local" or "Vault" ? p.CredentialStorage : "Local";
        var password = new TextBox { Left = 140, Top = 82, Width = 285, UseSystemPasswordChar = true };
        var ok = new Button { Text = "Zapisz", Left = 214, Top = 136, Width = 100, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Anuluj", Left = 325, Top = 136, Width = 100, DialogResult = DialogResult.Cancel };
        f.Controls.AddRange([new Label { Text = "Login", Left = 12, Top = 17, Width = 120 }, user, new Label { Text = "Magazyn", Left = 12, Top = 51, Width = 120 }, store,
            new Label { Text = "Hasło", Left = 12, Top = 85, Width = 120 }, password, new Label { Text = "Puste hasło: bez zmiany zapisanego.", Left = 140, Top = 110, Width = 285, ForeColor = Color.DimGray }, ok, cancel]);
        f.AcceptButton = ok; f.CancelButton = cancel;
        return f.ShowDialog(owner) == DialogResult.OK ? (user.Text.Trim(), (string)store.SelectedItem, password.Text) : null;
    }

    // Windows keeps one saved credential per host (TERMSRV/<host>): cmdkey reads the password it prompts for from stdin, then mstsc.
    internal static void Rdp(Form owner, Profile p, string password, Profile[] profiles)
    {
        var other = profiles.FirstOrDefault(x => x.Id != p.Id && x.Mode == "RDP" && x.Host.Equals(p.Host, StringComparison.OrdinalIgnoreCase) && x.User != p.User);
        if (other is not null && MessageBox.Show(owner, "Poświadczenie Windows dla " + p.Host + " dzieli profil " + other.Name + ". Zastąpić je loginem " + p.User + "?",
                "RDP", MessageBoxButtons.YesNo) != DialogResult.Yes)
        {
            NativeClients.Connect(p, true);
            return;
        }
        using (var cmdkey = Process.Start(new ProcessStartInfo("cmdkey.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, ArgumentList = { "/generic:TERMSRV/" + p.Host, "/user:" + p.User, "/pass" } })
            ?? throw new IOException("Nie uruchomiono cmdkey."))
        {
            try { cmdkey.StandardInput.WriteLine(password); cmdkey.StandardInput.Close(); } catch (IOException) { }
            cmdkey.WaitForExit();
            if (cmdkey.ExitCode != 0) throw new IOException("cmdkey: kod " + cmdkey.ExitCode + ".");
        }
        NativeClients.Connect(p);
    }

    // PuTTY reads -pwfile while it parses its command line; one that refuses the option (before 0.77) ends with an error code.
    internal static Task<bool> Putty(Profile p, string password, CancellationToken ct) => NativeOnboarding.WithSecret(password, async file =>
    {
        using var putty = Process.Start(new ProcessStartInfo("putty.exe") { UseShellExecute = false, ArgumentList = { "-ssh", "-P", p.Port.ToString(), "-pwfile", file!, p.User + "@" + p.Host } })
            ?? throw new IOException("Nie uruchomiono PuTTY.");
        await Task.Delay(3000, ct);
        return !putty.HasExited || putty.ExitCode == 0;
    });
}
