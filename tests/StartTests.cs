/*
 * Checks start-up, from the settings stored before the mod loads through to the menu it builds. It
 * also checks that F7 asks for a level when none is loaded, and that unloading the mod stops it
 * reacting to level loads.
 */
using BoneLib.BoneMenu;
using MelonLoader;
using Xunit;

namespace Viewfinder.Tests;

public sealed class StartTests
{
    [Fact]
    public void StartClampsTheSettingsAndBuildsTheMenu()
    {
        // Out-of-range values are stored before the mod loads. 100 is lowered to 24, NaN becomes
        // the default 3, and 0.1 is raised to 0.25.
        using var host = new Host(level: false, before: () =>
        {
            Host.Settings.CreateEntry("CaptureDepth", 0f).Value = 100;
            Host.Settings.CreateEntry("PlacementDistance", 0f).Value = float.NaN;
            Host.Settings.CreateEntry("PhotoScale", 0f).Value = 0.1f;
        });
        Assert.Equal(24, Host.Setting<float>("CaptureDepth"));
        Assert.Equal(3, Host.Setting<float>("PlacementDistance"));
        Assert.Equal(0.25f, Host.Setting<float>("PhotoScale"));
        Assert.False(Host.Setting<bool>("GrabPicture"));
        foreach (var path in new[] { "Toggle photo mode", "Saved photos/Save current photo", "Settings/Grab picture to place", "Settings/Capture depth" })
            Assert.NotNull(Page.Root.Find("Viewfinder/" + path));
    }

    [Fact]
    public void TogglingBeforeALevelAsksForOne()
    {
        using var host = new Host(level: false);
        host.Play("key:F7");
        Assert.Contains("[Viewfinder] Load a level first.", host.Log);
    }

    [Fact]
    public void UnloadingUnhooksTheLevelEvents()
    {
        using var host = new Host();
        Melons.Unload(host.Mod);
        // After unloading, the hint appears only once across both toggles and the level load
        // between them.
        host.Play("menu:Viewfinder/Toggle photo mode", "level", "menu:Viewfinder/Toggle photo mode");
        Assert.Equal(1, host.Count("Right trigger: take photo"));
    }
}
