using System.Text.RegularExpressions;

namespace InfraPilot.Tests;

// Linux Service Center, Skrypt / Screen and the switch configuration backup against the SSH stand-in host.
public class Services : Isolated
{
    static T Get<T>(Form dialog) where T : Control => Ui.Run(() => Ui.All<T>(dialog).First());

    static void Close(MainForm form, Form dialog)
    {
        Stand.Click(dialog, "Zamknij");
        Ui.Until(() => !dialog.Visible && !Ui.Field<bool>(form, "catalogEditBusy"));
    }

    [Fact]
    public void ServiceCenterRunsEachDiagnosticOverSsh()
    {
        Host("linux", Stand.KeyProfile("Linux", "service"));
        Host("nas", Stand.KeyProfile("NAS", "service", "Device: NAS"));
        Host("pve", Stand.KeyProfile("PVE", "service", "Device: Hypervisor"));
        var form = Stand.Main();
        try
        {
            string[] Procedures(string name)
            {
                Stand.Select(form, name);
                var dialog = Stand.Begin(form, "Linux Service Center", "InfraPilot – Linux Service Center");
                var ids = Ui.Run(() => Get<ListBox>(dialog).Items.Cast<LinuxServiceCenter.Procedure>().Select(p => p.Id).ToArray());
                Close(form, dialog);
                return ids;
            }
            Assert.Equal(["overview", "storage", "smart", "services", "network", "docker", "nas"], Procedures("NAS"));
            Assert.Equal(["overview", "storage", "smart", "services", "network", "docker", "pve", "esxi"], Procedures("PVE"));
            Stand.Select(form, "Linux");
            var center = Stand.Begin(form, "Linux Service Center", "InfraPilot – Linux Service Center");
            var picker = Get<ListBox>(center);
            var output = Ui.Run(() => Ui.All<TextBox>(center).Single(t => t.ReadOnly));
            var items = Ui.Run(() => picker.Items.Cast<LinuxServiceCenter.Procedure>().ToArray());
            Assert.Equal(["overview", "storage", "smart", "services", "network", "docker", "packages", "dpkg-repair"], items.Select(p => p.Id));
            foreach (var item in items.Where(p => !p.Repair))
            {
                Ui.Run(() => picker.SelectedItem = item);
                Stand.Click(center, "Uruchom diagnostykę");
                Ui.Until(() => picker.Enabled, 180);
                Assert.Matches("^[^\\r]+\\r\\nCEL: Test / Linux \\| root@127\\.0\\.0\\.1:2222\\r\\n" + Regex.Escape(item.Name) + "\\r\\nExit: [03] \\| .*\\r\\nWynik .*\\r\\n\\r\\n\\n===== ", Ui.Run(() => output.Text));
            }
            var report = Path.Combine(Root, "raport.txt");
            Ui.On("Eksport", Ui.Press("Yes"));
            Stand.Pick(report);
            Stand.Click(center, "Eksport raportu TXT");
            Assert.Equal(Ui.Run(() => output.Text), File.ReadAllText(report));

            Ui.Run(() => picker.SelectedIndex = 0);
            Stand.Answer("Przegląd z centrum");
            Ui.On("Biblioteka", Ui.Press("OK"));
            Stand.Click(center, "Do biblioteki…");
            var saved = Assert.Single(NativeScripts.Read());
            Assert.Equal("Przegląd z centrum", saved.Name);
            Assert.StartsWith("set -- overview\n# InfraPilot Linux Service Center", saved.Code);

            var mark = Stand.Mark();
            Ui.Run(() => picker.SelectedIndex = items.Length - 1);
            Ui.On("Naprawa Debian", Ui.Press("Yes"));
            Stand.Answer("127.0.0.1");
            Stand.Click(center, "Napraw w terminalu…");
            var line = Stand.Launched(mark, "wt.exe");
            Assert.Contains(" -t root@127.0.0.1 sh -c '# Finish interrupted package configuration", line);
            Assert.Contains("NEEDRESTART_MODE=l dpkg --configure -a\\; rc=$?", line);
            Assert.EndsWith("Uruchomiono terminal naprawy. Wynik nieznany; sprawdź terminal i powtórz diagnostykę APT.", Ui.Run(() => output.Text));
            Close(form, center);
        }
        finally { Stand.Close(form); }
    }

    [Fact]
    public void ScriptRunnerRunsInForegroundScreenAndTerminal()
    {
        Host("linux", Stand.KeyProfile("Linux", "script"));
        var form = Stand.Main();
        try
        {
            Stand.Select(form, "Linux");
            var runner = Stand.Begin(form, "Skrypt / Screen", "InfraPilot – Skrypt / GNU Screen");
            var boxes = Ui.Run(() => Ui.All<TextBox>(runner).ToArray());
            var (edit, result) = (boxes.Single(b => !b.ReadOnly), boxes.Single(b => b.ReadOnly));
            string Run(string button, string? confirm = "Potwierdzenie")
            {
                Ui.Run(() => result.Text = "");
                if (confirm is not null) Ui.On(confirm, Ui.Press("Yes"));
                Stand.Click(runner, button);
                Ui.Until(() => result.Text.StartsWith("Exit: "));
                return Ui.Run(() => result.Text);
            }
            Ui.Run(() => edit.Text = "echo wynik-$((6*7))\r\nsleep 2");
            Assert.Equal("Exit: 0\r\nwynik-42\n", Run("Uruchom"));
            var job = Regex.Match(Run("W Screen"), "Zadanie (ip-[0-9-]+-[0-9a-f]{8}) uruchomione w Screen").Groups[1].Value;
            Assert.Contains("." + job + "\t(", Run("Lista Screen", null));
            Assert.Equal(2, Run("Zadania", null).Split('\n').Count(l => l.StartsWith("ip-")));
            Ui.Until(() => File.Exists(Stand.Sshd + "/root/.local/state/infrapilot/jobs/" + job + "/exit-code"));
            Stand.Answer(job);
            Assert.Equal("Exit: 0\r\n0\nwynik-42\n", Run("Log", null));

            var mark = Stand.Mark();
            var ssh = "wt.exe -w new new-tab --title Linux System32/OpenSSH/ssh.exe -p 2222 -o IdentitiesOnly=yes -i " + Stand.Keys + "/script.pub -t root@127.0.0.1 ";
            Ui.On("Potwierdzenie", Ui.Press("Yes"));
            Stand.Click(runner, "Terminal (TTY)");
            Assert.StartsWith(ssh + "bash -c \"$(printf %s ZWNobyB3eW5pay0kKCg2KjcpKQpzbGVlcCAyCg== | base64 -d)\"\\; rc=$?", Stand.Launched(mark, "wt.exe"));
            mark = Stand.Mark();
            Stand.Click(runner, "Nowy Screen");
            Assert.Matches("screen -S ip-[0-9-]+-[0-9a-f]{8}$", Stand.Launched(mark, "wt.exe"));
            mark = Stand.Mark();
            Stand.Answer(job);
            Stand.Click(runner, "Dołącz");
            Assert.EndsWith("\\; screen -r " + job, Stand.Launched(mark, "wt.exe"));
            Close(form, runner);
        }
        finally { Stand.Close(form); }
    }

    [Fact]
    public void SwitchBackupReadsTheRunningConfigurationOverSsh()
    {
        // The switch's CLI: its key may only run this command, which answers "show running-config" from its file.
        var pub = Stand.Key("switch", authorize: false);
        Stand.Sh("printf 'hostname sw-test\\ninterface 1/0/1\\n' > $IP_SSHD/root/running-config; printf '#!/bin/sh\\n[ \"$SSH_ORIGINAL_COMMAND\" = \"show running-config\" ] && exec cat /root/running-config\\necho %% Invalid input; exit 1\\n' > $IP_SSHD/root/switch-cli; chmod +x $IP_SSHD/root/switch-cli; "
            + $"echo \"command=\\\"/root/switch-cli\\\" $(cat {pub})\" >> $IP_SSHD/root/.ssh/authorized_keys");
        Host("switch", ["Mode: Key", "Host: 127.0.0.1", "Port: 2222", "User: root", "Device: Switch", "Group: Test", "Label: Switch", "Public key: " + pub, "Key storage: Vault"]);
        WindowsSecrets.Text(NativeBackup.PasswordFile, WindowsSecrets.EncryptHex("haslo-kopii"));
        var form = Stand.Main();
        try
        {
            Stand.Select(form, "Switch");
            string? preview = null;
            Ui.On("Backup konfiguracji", Ui.Press("Yes"));
            Ui.On("Sprawdź konfigurację przed zapisaniem", f => { preview = Ui.All<TextBox>(f).Single().Text; f.Close(); });
            Stand.Act(form, "Backup konfiguracji switcha");
            Ui.Until(() => preview is not null);
            Assert.Equal("hostname sw-test\ninterface 1/0/1\n", preview);
        }
        finally { Stand.Close(form); }
    }
}
