using Xunit;

namespace Viewfinder.Tests;

public sealed class StartTests
{
    [Fact]
    public void TogglingBeforeALevelAsksForOne()
    {
        using var host = new Host(level: false);
        host.Play("key:F7");
        Assert.Contains("[Viewfinder] Load a level first.", host.Log);
    }
}
