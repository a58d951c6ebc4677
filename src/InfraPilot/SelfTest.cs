namespace InfraPilot;

static class SelfTest
{
    internal static int Run() => throw new NotImplementedException();
}
