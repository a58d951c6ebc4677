using System.Diagnostics;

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
    internal static string Key(string name, bool agent = true)
    {
        var k = Path.Combine(Keys, name);
        if (!File.Exists(k)) Sh($"ssh-keygen -q -t ed25519 -N '' -C {name} -f {k} && cat {k}.pub >> \"$IP_SSHD/root/.ssh/authorized_keys\"");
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

    internal static void Close(MainForm form) => Ui.Run(() =>
    {
        foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f.Modal).Reverse().ToArray()) open.Close();
        Ui.Field<CancellationTokenSource>(form, "life").Cancel(); form.Dispose();
    });
}
