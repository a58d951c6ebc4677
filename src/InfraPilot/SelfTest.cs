namespace InfraPilot;

static class SelfTest
{
    internal static int Run()
    {
        try
        {
            SftpDirectory.SelfTest();
            var sample = Catalog.Parse("self-test", ["Label: Self-test", "Group: Test", "Mode: Key", "Host: 192.0.2.10", "Port: 22", "User: root", "Device: Linux"]) ?? throw new InvalidDataException();
            using var form = new MainForm();
            return FactoryScripts.SelfTest() && LinuxServiceCenter.SelfTest() && PrinterSnmp.SelfTest() && BravebexSync.SelfTest()
                && form.VerifyLayout() && form.VerifyDetailActions(sample) && form.VerifyTreeSelection(sample) && form.VerifyListReuse(sample) ? 0 : 1;
        }
        catch (Exception) { return 1; }
    }
}
