/*
 * Takes one photo per test and places it by right trigger, waiting three frames for each
 * placement. It then checks the placed objects in the scene and the log. The tests cover the
 * physics setup of a placement, the limit of six, undo and clear, clearing while a placement is
 * pending, and the rule that a grabbed card must face the view before it is placed.
 */
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace Viewfinder.Tests;

public sealed class PlacementTests
{
    /// <summary>
    /// Shoots once, then places the same photo the given number of times.
    /// </summary>
    private static Host Placed(int times)
    {
        var host = new Host();
        host.Shoot();
        for (int i = 0; i < times; i++) host.Play("right-trigger", "frames:3");
        return host;
    }

    [Fact]
    public void PlacingBuildsSolidSurfacesAndGrippableProps()
    {
        using var host = Placed(1);
        var placed = Host.Root("Viewfinder.Placed");
        Assert.Contains("[Viewfinder] Photo placed (1/6)", host.Log);
        Assert.All(placed.GetComponentsInChildren<MeshRenderer>(), r =>
        {
            var collider = r.GetComponent<MeshCollider>();
            // Every placed renderer gets an enabled collider built from its own mesh.
            Assert.True(collider.enabled && collider.sharedMesh == r.GetComponent<MeshFilter>().sharedMesh);
        });
        // Exactly one non-kinematic body, on a child rather than the root, carries the grip.
        var body = Assert.Single(placed.GetComponentsInChildren<Rigidbody>());
        Assert.NotSame(placed, body.gameObject);
        Assert.False(body.isKinematic);
        Assert.NotNull(body.GetComponentInChildren<GenericGrip>());
    }

    [Fact]
    public void PlacementsStopAtSix()
    {
        // The seventh trigger is refused with a message, and six roots remain.
        using var host = Placed(7);
        Assert.Contains("[Viewfinder] Photo placed (6/6)", host.Log);
        Assert.Contains("[Viewfinder] Six placements reached. Undo or clear one.", host.Log);
        Assert.Equal(6, Host.Roots("Viewfinder.Placed"));
    }

    [Theory]
    [InlineData("key:Backspace", 2, 1)]
    [InlineData("menu:Viewfinder/Undo last placement", 2, 1)]
    [InlineData("menu:Viewfinder/Clear all placements", 1, 0)]
    public void PlacementsAreUndoneOrCleared(string step, int times, int left)
    {
        // From three placements, two undos leave one, while a single clear removes all.
        using var host = Placed(3);
        for (int i = 0; i < times; i++) host.Play(step);
        Assert.Equal(left, Host.Roots("Viewfinder.Placed"));
    }

    [Fact]
    public void ClearingDuringAPlacementKeepsThePhoto()
    {
        using var host = Placed(0);
        // The clear lands before the placement's frames have run. The preview survives, and the
        // next placement counts from 1 again.
        host.Play("right-trigger", "menu:Viewfinder/Clear all placements", "frames:3");
        Assert.Equal(0, Host.Roots("Viewfinder.Placed"));
        Assert.True(Host.Root("Viewfinder.Preview").activeSelf);
        host.Play("right-trigger", "frames:3");
        Assert.Contains("[Viewfinder] Photo placed (1/6)", host.Log);
    }

    [Fact]
    public void GrabbedPictureIsPlacedWhenFacingTheView()
    {
        using var host = new Host();
        host.Play("menu:Viewfinder/Settings/Grab picture to place=true");
        host.Shoot();
        host.Play("right-trigger");
        // With the setting on, the trigger does nothing until the card is held in the right hand.
        Assert.Contains("[Viewfinder] Grab the picture with your right hand first.", host.Log);
        // Turning 90° away makes the trigger fail. After turning back, it places.
        host.Play("grab:Viewfinder.Card", "turn:90", "right-trigger", "turn:-90");
        Assert.Contains("[Viewfinder] Hold the picture facing your view.", host.Log);
        host.Play("right-trigger", "frames:3");
        Assert.Contains("[Viewfinder] Photo placed (1/6)", host.Log);
        Assert.Equal(1, Host.Roots("Viewfinder.Placed"));
        // A second capture still works after a grabbed placement.
        host.Play("left-trigger", "frames:45");
        Assert.Equal(2, host.Count("Captured "));
    }
}
