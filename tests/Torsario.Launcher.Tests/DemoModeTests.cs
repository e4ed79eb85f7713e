using Torsario.Launcher.Services;

namespace Torsario.Launcher.Tests;

public class DemoModeTests
{
    [Fact]
    public async Task DemoSignInTakesOnlyDemoCredentials()
    {
        var auth = new DemoAuthService();
        Assert.True((await auth.LoginAsync("demo", "demo")).Success);
        Assert.False((await auth.LoginAsync("demo", "wrong")).Success);
    }
}
