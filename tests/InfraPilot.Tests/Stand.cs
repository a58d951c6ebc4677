using System.Diagnostics;
using System.Reflection;

namespace InfraPilot.Tests;

// The SSH stand-in host ($IP_SSHD, 127.0.0.1:2222), the agent and the desktop-program log, prepared for the tests.
static class Stand
{
    internal static readonly string Keys = Path.Combine(Path.GetTempPath(), "ip-keys-" + Guid.NewGuid().ToString("N"));
    internal static string Sshd => Environment.GetEnvironmentVariable("IP_SSHD")!;

    static Stand()
    {
        // As ./run starts the program: the working directory stands for the Windows folder (the xunit runner moves it).
        Environment.CurrentDirectory = Path.Combine(Environment.GetEnvironmentVariable("IP_REPO")!, "stubs", "windows");
        // The host is known (the user's OpenSSH known_hosts).
        Sh("mkdir -p ~/.ssh " + Keys + "; for f in \"$IP_SSHD\"/etc/ssh/ssh_host_*_key.pub; do echo \"[127.0.0.1]:2222 $(cat $f)\"; done > ~/.ssh/known_hosts");
    }

    internal static string Sh(string script)
    {
        var psi = new ProcessStartInfo("bash") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add("-c"); psi.ArgumentList.Add(script);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException(script + ": " + output);
        return output;
    }

    // A new ED25519 key "<name>.pub", in the agent and authorized for root unless told otherwise.
    internal static string Key(string name, bool agent = true, bool authorize = true)
    {
        var k = Path.Combine(Keys, name);
        if (!File.Exists(k)) Sh($"ssh-keygen -q -t ed25519 -N '' -C {name} -f {k}" + (authorize ? $" && cat {k}.pub >> \"$IP_SSHD/root/.ssh/authorized_keys\"" : ""));
        if (agent) Sh($"SSH_AUTH_SOCK=$IP_AGENT_SOCK ssh-add -q {k}");
        return k + ".pub";
    }

    internal static string[] KeyProfile(string label, string key, params string[] extra) =>
        ["Mode: Key", "Host: 127.0.0.1", "Port: 2222", "User: root", "Device: Linux", "Group: Test", "Label: " + label, "Public key: " + Key(key), "Key storage: Vault", .. extra];

    // The desktop-program stand-ins log here (other tests point IP_STUB_LOG elsewhere).
    static readonly string LogPath = Path.Combine(Keys, "launches.log");
    internal static int Mark()
    {
        Environment.SetEnvironmentVariable("IP_STUB_LOG", LogPath);
        return File.Exists(LogPath) ? File.ReadAllLines(LogPath).Length : 0;
    }

    // The first line the desktop-program stand-ins logged after `mark` that starts with `program`.
    internal static string Launched(int mark, string program)
    {
        string? line = null;
        Ui.Until(() => (line = (File.Exists(LogPath) ? File.ReadAllLines(LogPath) : []).Skip(mark).FirstOrDefault(l => l.StartsWith(program + " "))) is not null);
        return line!;
    }

    internal static MainForm Main()
    {
        Mark();
        var form = Ui.Run(() => { var f = new MainForm(); f.Show(); return f; });
        Ui.Until(() => Ui.Field<ListView>(form, "list").Items.Count > 0);
        return form;
    }

    internal static Profile Select(MainForm form, string name) => Ui.Run(() =>
    {
        var list = Ui.Field<ListView>(form, "list");
        foreach (ListViewItem item in list.Items) item.Selected = ((Profile)item.Tag).Name == name;
        return (Profile)list.SelectedItems[0].Tag;
    });

    internal static void Act(MainForm form, string action) => Ui.Run(() => Ui.Call(form, "RunAction", action));

    // Starts an action that shows a modal dialog and returns that dialog.
    internal static Form Begin(MainForm form, string action, string title)
    {
        Ui.Run(() => form.BeginInvoke(new Action(() => Ui.Call(form, "RunAction", action))));
        Form? dialog = null;
        Ui.Until(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible)) is not null);
        return dialog!;
    }

    internal static void Click(Form dialog, string text) => Ui.Run(() => Ui.All<Button>(dialog).First(b => b.Text == text).PerformClick());

    internal static void Close(MainForm form) => Ui.Run(() =>
    {
        foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f.Modal).Reverse().ToArray()) open.Close();
        Ui.Field<CancellationTokenSource>(form, "life").Cancel(); form.Dispose();
    });

    // Answers the next NativeScripts.Ask box with `text` (not a larger "InfraPilot – …" window such as the script runner).
    internal static void Answer(string text) => Ui.On("InfraPilot", f =>
    {
        if (f.AcceptButton is null || Ui.All<TextBox>(f).FirstOrDefault() is not { } box) return false;
        box.Text = text; ((Button)f.AcceptButton!).PerformClick();
        return true;
    });

    // Answers the next Mono file or folder dialog with the given paths.
    internal static void Pick(params string[] paths) => Ui.On("", f =>
    {
        if (f.GetType().Name != "DialogForm") return false;
        var dialog = f.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f);
        if (dialog is FolderBrowserDialog folder) { folder.SelectedPath = paths[0]; f.DialogResult = DialogResult.OK; return true; }
        object Field(string name) => typeof(FileDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dialog);
        ((ComboBox)Field("fileNameComboBox")).Text = string.Join(" ", paths.Select(p => "\"" + p + "\""));
        ((Button)Field("openSaveButton")).PerformClick();
        return true;
    });
}
