using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace InfraPilot.Tests;

public class Scripts : Isolated
{
    // A local shell stands in for the administered Debian host: `sh -c command` with stdin, as sshd runs the product's command lines.
    static (int Code, string Output) Sh(string command, byte[] stdin, string? home = null)
    {
        var psi = new ProcessStartInfo("sh", "-c " + FileExplorer.ShellQuote(command)) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        if (home != null) psi.EnvironmentVariables["HOME"] = home;
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        p.StandardInput.BaseStream.Write(stdin, 0, stdin.Length); p.StandardInput.Close();
        Assert.True(p.WaitForExit(120_000), command);
        return (p.ExitCode, output.Result);
    }

    static byte[] Asset(string name)
    {
        using var s = typeof(Program).Assembly.GetManifestResourceStream("InfraPilot.Assets." + name)!;
        using var m = new MemoryStream(); s.CopyTo(m); return m.ToArray();
    }

    [Fact]
    public void SelfTestExitCodes()
    {
        int Exit(string args)
        {
            using var p = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + args) { UseShellExecute = false })!;
            Assert.True(p.WaitForExit(120_000));
            return p.ExitCode;
        }
        Assert.Equal(0, Exit("--self-test"));
        Assert.Equal(2, Exit("--self-test --expect-user"));
    }

    [Fact]
    public void LibraryKeepsOwnScriptsEncrypted()
    {
        var file = Path.Combine(Root, "mój skrypt.sh");
        File.WriteAllText(file, "echo wczytany\n");
        using var w = new Window();
        Form lib = null!; ListBox list = null!; TextBox code = null!;
        // The library stays open while the test drives it; a click that opens a message box waits for its answer.
        void Open(Action steps)
        {
            lib = null!;
            Ui.On("Biblioteka skryptów", f => { list = Ui.All<ListBox>(f).Single(); code = Ui.All<TextBox>(f).Single(t => t.Multiline); lib = f; return true; });
            var shown = Task.Run(() => w.Action("Biblioteka skryptów"));
            Ui.Until(() => lib != null);
            try { steps(); } finally { Ui.Run(lib.Close); shown.Wait(); }
        }
        void Click(string text) => Ui.Run(() => Ui.All<Button>(lib).Single(b => b.Text == text).PerformClick());
        Open(() =>
        {
            Assert.Equal(21, Ui.Run(() => list.Items.Cast<SavedScript>().Count(s => FactoryScripts.IsFactory(s.Id))));
            Assert.True(code.ReadOnly);
            Ui.On("InfraPilot", Ui.Press("OK"));
            Click("Zapisz");
            Assert.StartsWith("Skrypt fabryczny", Ui.Seen.Last());
            Click("Kopiuj jako własny");
            Assert.False(code.ReadOnly);
            Ui.On("Open", d => { Ui.All<ComboBox>(d).Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file; return Ui.Press("Open")(d); });
            Click("Wczytaj plik");
            Assert.Equal("echo wczytany\n", Ui.Run(() => code.Text));
            Ui.Run(() => Ui.All<TextBox>(lib).First(t => !t.Multiline).Text = "Własny skrypt");
            Click("Zapisz");
        });
        var stored = File.ReadAllBytes(Path.Combine(Program.BasePath, "script-library.dpapi"));
        Assert.DoesNotContain("wczytany", Encoding.UTF8.GetString(stored));
        Open(() =>
        {
            Ui.Run(() => list.SelectedItem = list.Items.Cast<SavedScript>().Single(s => s.Name == "Własny skrypt"));
            Assert.Equal("echo wczytany\n", Ui.Run(() => code.Text));
            Ui.On("InfraPilot", Ui.Press("Yes"));
            Click("Usuń");
        });
        Assert.Empty(NativeScripts.Read());
    }

    [Fact]
    public void ServiceProceduresPrintSectionsAndExitThreeOnFailures()
    {
        var p = Catalog.Parse("t", ["Mode: Key", "Host: 192.0.2.1", "Port: 22", "User: root", "Device: Linux"])!;
        var ids = new[] { p, p with { Type = "NAS" }, p with { Type = "Hypervisor" }, p with { Type = "Hypervisor", Platform = "VMware ESXi" } }
            .SelectMany(x => LinuxServiceCenter.Procedures(x, true)).Where(x => !x.Repair).GroupBy(x => x.Id).Select(g => g.First()).ToArray();
        Assert.Equal(10, ids.Length);
        foreach (var item in ids)
        {
            var (code, text) = Sh("sh -s", Encoding.UTF8.GetBytes(LinuxServiceCenter.DiagnosticScript(item)));
            Assert.Contains("\n===== ", text);
            Assert.Equal(text.Contains("[pominięto") || text.Contains("[błąd") ? 3 : 0, code);
        }
        Assert.Equal(2, Sh("sh -s", Encoding.UTF8.GetBytes("set -- nieznana\n" + Encoding.UTF8.GetString(Asset("service-linux.sh")))).Code);
    }

    [Fact]
    public void FolderArchiveMatchesItsMarkersAndIsCleanedUp()
    {
        var dir = Path.Combine(Root, "Zdjęcia z wakacji");
        Directory.CreateDirectory(Path.Combine(dir, "pod katalog"));
        File.WriteAllText(Path.Combine(dir, "pod katalog", "źródło ąę.txt"), "treść");
        var id = Guid.NewGuid().ToString("N"); var script = Asset("folder-archive.sh");
        var (code, output) = Sh(FileExplorer.ArchiveCommand("create", id, dir), script);
        Assert.Equal(0, code);
        var (path, sha) = FileExplorer.ArchiveResult(output, id);
        var zip = File.ReadAllBytes(path);
        Assert.Equal(sha, BitConverter.ToString(SHA256.Create().ComputeHash(zip)).Replace("-", ""), StringComparer.OrdinalIgnoreCase);
        Assert.Contains("IPZIP_SIZE=" + zip.Length, output);
        Assert.Contains("Zdjęcia z wakacji/pod katalog/źródło ąę.txt", Encoding.UTF8.GetString(zip));
        Assert.Equal(0, Sh(FileExplorer.ArchiveCommand("cleanup", id), script).Code);
        Assert.False(Directory.Exists(Path.GetDirectoryName(path)));
    }

    [Fact]
    public void RunnerKeepsOutputAndExitCodeInForegroundAndScreen()
    {
        var home = Path.Combine(Root, "home"); Directory.CreateDirectory(home);
        var template = (string)typeof(NativeScripts).GetMethod("Template", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, null);
        var payload = Encoding.UTF8.GetBytes("echo \"zadanie $0\"\nexit 7\n");
        (int, string, string) Run(string mode, byte[] sent)
        {
            var job = "ip-20260101-120000-" + Guid.NewGuid().ToString("N")[..8];
            var tpl = template.Replace("__MODE__", mode).Replace("__JOB__", job).Replace("__HASH__", BitConverter.ToString(SHA256.Create().ComputeHash(payload)).Replace("-", "").ToLowerInvariant());
            var (code, output) = Sh("bash -c \"$(printf %s " + Convert.ToBase64String(Encoding.UTF8.GetBytes(tpl)) + " | base64 -d)\"", sent, home);
            return (code, output, Path.Combine(home, ".local", "state", "infrapilot", "jobs", job));
        }
        foreach (var mode in new[] { "foreground", "screen" })
        {
            var (code, output, dir) = Run(mode, payload);
            Assert.Equal(mode == "screen" ? 0 : 7, code);
            for (var i = 0; i < 100 && !File.Exists(Path.Combine(dir, "exit-code")); i++) Thread.Sleep(100);
            Assert.Equal("7", File.ReadAllText(Path.Combine(dir, "exit-code")).Trim());
            Assert.StartsWith("zadanie ", File.ReadAllText(Path.Combine(dir, "output.log")));
        }
        var (refused, _, none) = Run("foreground", Encoding.UTF8.GetBytes("echo podmieniony\n"));
        Assert.Equal(1, refused);
        Assert.False(Directory.Exists(none));
    }
}
