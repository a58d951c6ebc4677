using System.Text.RegularExpressions;

namespace InfraPilot.Tests;

// Linux Service Center, Skrypt / Screen and the switch configuration backup against the SSH stand-in host.
public class Services : Isolated
{
    static T Get<T>(Form dialog) where T : Control => Ui.Run(() => Ui.All<T>(dialog).First());

    static void Close(Form dialog)
    {
        Stand.Click(dialog, "Zamknij");
        Ui.Until(() => !dialog.Visible);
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
                Close(dialog);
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
            Close(center);
        }
        finally { Stand.Close(form); }
    }
}
