/*
 * Drives the photo display through menu steps, keys and controller input in a hosted game. The
 * tests check what is shown and logged while photo mode opens, closes, runs the display test, and
 * shows or discards an image. They also check that menu settings reach the preferences and that a
 * level load resets the mod. Each test owns a fresh Host, so no state carries between tests.
 */
using UnityEngine;
using Xunit;

namespace Viewfinder.Tests;

public sealed class PhotoModeTests
{
    /// <summary>
    /// Is false when the display root does not exist yet, not only when it is inactive.
    /// </summary>
    private static bool Shown => Host.Root("Viewfinder.Display")?.activeSelf == true;
    /// <summary>
    /// Searches inactive children too, and expects exactly one renderer named Picture.
    /// </summary>
    private static MeshRenderer Picture => Host.Root("Viewfinder.Display").GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "Picture");

    [Theory]
    [InlineData("menu:Viewfinder/Toggle photo mode")]
    [InlineData("key:F7")]
    public void PhotoModeToggles(string toggle)
    {
        using var host = new Host();
        host.Play(toggle);
        Assert.True(Shown);
        // Opening logs the controls hint once per toggle.
        Assert.Contains("[Viewfinder] Right trigger: take photo Right stick click: exit", host.Log);
        host.Play(toggle);
        Assert.False(Shown);
    }

    [Theory]
    [InlineData("right-stick")]
    [InlineData("b-button")]
    [InlineData("key:Escape")]
    public void PhotoModeIsLeft(string leave)
    {
        using var host = new Host();
        // Every leave input closes the display, and F7 reopens it afterwards.
        host.Play("key:F7", leave);
        Assert.False(Shown);
        host.Play("key:F7");
        Assert.True(Shown);
    }

    [Fact]
    public void TestDisplayShowsEightBarsUntilLeft()
    {
        using var host = new Host();
        host.Play("menu:Viewfinder/Test photo display");
        Assert.Contains("[Viewfinder] Display test: eight color bars", host.Log);
        var image = Picture.sharedMaterial.mainTexture;
        // The eight bars come as a 4×2 texture, one pixel each.
        Assert.Equal((4, 2), (image.width, image.height));
        Assert.True(Shown);
        host.Play("right-stick");
        Assert.False(Shown);
    }

    [Fact]
    public void PhotoImageIsShownAndDiscarded()
    {
        using var host = new Host();
        host.Shoot();
        // Placing the photo hides the picture until Show photo image enables it again.
        host.Play("right-trigger", "frames:3");
        Assert.False(Picture.enabled);
        host.Play("menu:Viewfinder/Show photo image");
        Assert.True(Picture.enabled);
        host.Play("menu:Viewfinder/Discard photo");
        Assert.Contains("[Viewfinder] Photo discarded.", host.Log);
        Assert.False(Picture.enabled);
        // Discarding removes the preview but leaves the placement already made.
        Assert.Null(Host.Root("Viewfinder.Preview"));
        Assert.Equal(1, Host.Roots("Viewfinder.Placed"));
    }

    [Fact]
    public void SettingsReachThePreferences()
    {
        using var host = new Host();
        host.Play("menu:Viewfinder/Settings/Capture depth=20", "menu:Viewfinder/Settings/Placement distance=5",
            "menu:Viewfinder/Settings/Photo scale=2", "menu:Viewfinder/Settings/Grab picture to place=true");
        Assert.Equal((20f, 5f, 2f, true), (Host.Setting<float>("CaptureDepth"), Host.Setting<float>("PlacementDistance"),
            Host.Setting<float>("PhotoScale"), Host.Setting<bool>("GrabPicture")));
        host.Play("menu:Viewfinder/Settings/Reset placement settings");
        // Reset placement settings restores distance and scale only. Capture depth keeps its value
        // of 20.
        Assert.Equal((20f, 3f, 1f), (Host.Setting<float>("CaptureDepth"), Host.Setting<float>("PlacementDistance"), Host.Setting<float>("PhotoScale")));
    }

    [Fact]
    public void LoadingALevelResetsTheMod()
    {
        using var host = new Host();
        host.Shoot();
        // After the level load, undo finds nothing to remove. The hint from F7 is the last log
        // line, so no message from the earlier photo follows it.
        host.Play("right-trigger", "frames:5", "level", "menu:Viewfinder/Undo last placement", "key:F7");
        Assert.DoesNotContain("Last placement removed.", host.Log);
        Assert.EndsWith("[Viewfinder] Right trigger: take photo Right stick click: exit", host.Log.TrimEnd());
    }
}
