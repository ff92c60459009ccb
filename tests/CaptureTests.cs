using System.Text.RegularExpressions;
using Il2CppSLZ.Bonelab;
using UnityEngine;
using Xunit;

namespace Viewfinder.Tests;

public sealed class CaptureTests
{
    private static Transform Controller => BoneLib.Player.RightController.transform;
    private static Transform Preview => Host.Root("Viewfinder.Preview").transform;

    /// <summary>
    /// The angle is 2·acos(|dot|). The absolute value treats q and -q as the same rotation, and
    /// Min(1, …) keeps rounding above 1 from making acos return NaN.
    /// </summary>
    private static float Angle(Quaternion a, Quaternion b) =>
        2 * MathF.Acos(Math.Min(1, Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w))) * 180 / MathF.PI;

    [Fact]
    public void TakingAPhotoCapturesTheScene()
    {
        using var host = new Host();
        host.Shoot();
        Assert.True(int.Parse(Regex.Match(host.Log, @"Captured (\d+) surfaces").Groups[1].Value) > 0);
        Assert.Contains("[Viewfinder] Ground: 1 terrains, 1 collision patches.", host.Log);
        Assert.Contains("[Viewfinder] Photo ready", host.Log);
        // 0x89 is the first byte of the PNG signature.
        Assert.Equal(0x89, File.ReadAllBytes(Path.Combine(host.Folder, "UserData", "Viewfinder", "LastPhoto.png"))[0]);
        Assert.True(Host.Root("Viewfinder.Preview").activeSelf);
    }

    [Theory]
    [InlineData("left-trigger")]
    [InlineData("key:R")]
    [InlineData("menu:Viewfinder/Take / Retake photo")]
    public void APhotoIsRetaken(string retake)
    {
        using var host = new Host();
        host.Shoot();
        // This is the same 45-frame wait as in Shoot, so the second capture has logged before
        // counting.
        host.Play(retake, "frames:45");
        Assert.Equal(2, host.Count("Captured "));
    }

    [Fact]
    public void SomethingInTheRightHandBlocksPhotoAndPlacement()
    {
        using var host = new Host();
        host.Shoot();
        // The first right-trigger places the photo. After grabbing the placed copy, both the
        // retake (left trigger) and a second placement are refused. That gives two refusals, one
        // capture and one placement.
        host.Play("right-trigger", "frames:5", "grab:Viewfinder.Placed", "left-trigger", "frames:45", "right-trigger", "frames:5");
        Assert.Equal(2, host.Count("[Viewfinder] Empty your right hand first."));
        Assert.Equal(1, host.Count("Captured "));
        Assert.Equal(1, Host.Roots("Viewfinder.Placed"));
    }

    [Fact]
    public void PreviewFollowsTheRightController()
    {
        using var host = new Host();
        host.Shoot();
        var (position, rotation) = (Preview.position, Preview.rotation);
        Controller.position += new Vector3(1, 0, 0);
        Controller.rotation = Quaternion.Euler(50, 0, 0);
        host.Play("frames:1");
        Assert.Equal(position.x + 1, Preview.position.x, 2);
        // The controller pitches 50 degrees but the preview is expected to turn 30.
        Assert.Equal(30, Angle(rotation, Preview.rotation), 1);
        // After recentering, the preview returns to its original rotation.
        host.Play("menu:Viewfinder/Recenter wrist rotation");
        Assert.Equal(0, Angle(rotation, Preview.rotation), 1);
        host.Play("menu:Viewfinder/Settings/Rotation=90");
        Assert.Equal(90, Angle(rotation, Preview.rotation), 1);
    }
}
