namespace InfraPilot.Tests;
public class Smoke { [Fact] public void Builds() => Assert.Equal("Admin", InfraPilot.Program.Edition); }
