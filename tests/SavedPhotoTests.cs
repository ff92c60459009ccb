/*
 * Checks saving, loading, deleting and listing photos through the Saved photos menu. Files are
 * either produced by a real capture or written straight into the photos folder. After a Refresh
 * the menu page lists them twenty at a time. Saving and loading finish over later frames, so the
 * tests wait for the log line before going on.
 */
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using Xunit;

namespace Viewfinder.Tests;

public sealed class SavedPhotoTests
{
    private const string Saved = "Viewfinder/Saved photos/";

    /// <summary>
    /// Reads the names shown on the Saved photos page as it is linked now, so paging changes the
    /// result.
    /// </summary>
    private static string[] Listed => ((PageLinkElement)Page.Root.Find(Saved.TrimEnd('/'))).LinkedPage.Elements.Select(e => e.ElementName).ToArray();

    /// <summary>
    /// Writes one sample archive and copies it count times. Each copy is one minute older than the
    /// one before, so the order is fixed. An optional file of plain text sits beside them.
    /// </summary>
    private static void Write(Host host, int count, string damaged = null)
    {
        Directory.CreateDirectory(host.Photos);
        var first = Path.Combine(host.Photos, "0.vfphoto");
        PhotoArchive.Write(first, ArchiveTests.Sample());
        for (int i = 1; i < count; i++) File.Copy(first, Path.Combine(host.Photos, i + ".vfphoto"));
        for (int i = 0; i < count; i++) File.SetLastWriteTimeUtc(Path.Combine(host.Photos, i + ".vfphoto"), DateTime.UtcNow.AddMinutes(-i));
        if (damaged != null) File.WriteAllText(Path.Combine(host.Photos, damaged), "damaged");
    }

    [Fact]
    public void APhotoIsSavedLoadedAndDeleted()
    {
        using var host = new Host();
        host.Shoot();
        // Sets the name first, so the save is listed as Beach.
        host.Play($"menu:{Saved}Photo name=Beach", $"menu:{Saved}Save current photo");
        host.Until("[Viewfinder] Photo saved: Beach");
        var file = Assert.Single(Directory.GetFiles(host.Photos, "*.vfphoto"));
        // The saved photo gets its own sub-page with load and delete.
        Assert.NotNull(Page.Root.Find(Saved + "Beach/Delete photo"));
        host.Play($"menu:{Saved}Beach/Load photo");
        host.Until("[Viewfinder] Photo loaded: Beach");
        host.Play("right-trigger", "frames:3");
        Assert.Contains("[Viewfinder] Photo placed (1/6)", host.Log);
        host.Play($"menu:{Saved}Beach/Delete photo");
        Assert.False(File.Exists(file));
        Assert.Contains("[Viewfinder] Saved photo deleted.", host.Log);
        Assert.DoesNotContain("Beach", Listed);
        var captured = Regex.Match(host.Log, @"Captured (\d+) surfaces, (\d+) triangles");
        var removed = int.Parse(Regex.Match(host.Log, @"Removed (\d+) overlapping ground triangles").Groups[1].Value);
        // The saved triangle count is the captured count minus the overlapping ground triangles
        // removed. For example, 500 captured and 20 removed is saved as 480, with one prop.
        Assert.Contains($"Saved scene: {captured.Groups[1]} surfaces, 1 props, {int.Parse(captured.Groups[2].Value) - removed} triangles", host.Log);
    }

    [Fact]
    public void SavingWithoutAPhotoAsksForOne()
    {
        using var host = new Host(level: false);
        host.Play($"menu:{Saved}Save current photo");
        Assert.Contains("[Viewfinder] Take a photo first.", host.Log);
    }

    [Fact]
    public void SavedPhotosArePagedByTwenty()
    {
        using var host = new Host(level: false);
        // Twenty-two photos fill page one with twenty entries and no Previous page. They leave two
        // on page two, with no Next page.
        Write(host, 22);
        host.Play($"menu:{Saved}Refresh");
        Assert.Equal(20, Listed.Count(name => name == "Beach"));
        Assert.DoesNotContain("Previous page", Listed);
        host.Play($"menu:{Saved}Next page");
        Assert.Equal(2, Listed.Count(name => name == "Beach"));
        Assert.DoesNotContain("Next page", Listed);
        host.Play($"menu:{Saved}Previous page");
        Assert.Equal(20, Listed.Count(name => name == "Beach"));
    }

    [Fact]
    public void DamagedPhotosAreSkippedAndTheRestListed()
    {
        using var host = new Host(level: false);
        // The damaged file only logs a warning, and all twenty-one good copies are still listed
        // across two pages.
        Write(host, 21, "damaged.vfphoto");
        host.Play($"menu:{Saved}Refresh");
        Assert.Contains("[Warning] [Viewfinder] Saved photo skipped: ", host.Log);
        Assert.Equal(20, Listed.Count(name => name == "Beach"));
        host.Play($"menu:{Saved}Next page");
        Assert.Single(Listed, name => name == "Beach");
    }
}
