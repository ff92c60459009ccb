/*
 * Checks the mod's pure geometry helpers with hand-built numbers and no game running. These
 * helpers are the clipper that cuts triangles to the view volume, the coverage test for coplanar
 * surfaces, the removal of duplicate ground triangles, the matrix that maps the camera frame onto
 * a held card, and the placement pose that calibrates against the hand. Each test builds its
 * inputs with the small helpers at the top. It then compares results with exact values or within a
 * tolerance.
 */
using System.Numerics;
using Xunit;

namespace Viewfinder.Tests;

public sealed class GeometryTests
{
    /// <summary>
    /// Builds a vertex with an up normal, white color and a U coordinate of u. The U value lets the
    /// clip test see how attributes are interpolated.
    /// </summary>
    private static Vertex V(float x, float y, float z, float u = 0) => new(new(x, y, z), Vector3.UnitY, new(u, 0), Vector4.One);

    /// <summary>
    /// Builds one part whose single index list covers every point in order, so each three points
    /// form a triangle. The part has one surface carrying the ground flag and belongs to the given
    /// body.
    /// </summary>
    private static PhotoData.Part Part(int body, bool ground, params Vector3[] points) =>
        new(points.Select(p => new Vertex(p, Vector3.UnitY, Vector2.Zero, Vector4.One)).ToArray(), new[] { Enumerable.Range(0, points.Length).ToArray() },
            new[] { new PhotoData.Surface(-1, Vector4.One, new(1, 1, 0, 0), ground, Vector3.Zero, 0) }, body);

    /// <summary>
    /// Builds an upright triangle in the plane at depth z, centered on (x, y), reaching size out on
    /// each side.
    /// </summary>
    private static Vector3[] Triangle(float x, float y, float z, float size) => new[] { new Vector3(x - size, y - size, z), new(x + size, y - size, z), new(x, y + size, z) };

    [Fact]
    public void ClipperKeepsClipsAndDropsTriangles()
    {
        var clipper = new Clipper(60, 4f / 3, 0.15f, 10);
        var (vertices, indices) = (new List<Vertex>(), new List<int>());
        // A triangle wholly between depth 0.15 and 10 is kept whole: one triangle, and its three
        // vertices are appended unchanged.
        Assert.Equal(1, clipper.Clip(V(0, 0, 2), V(0.1f, 0, 2), V(0, 0.1f, 2), vertices, indices, 10));
        Assert.Equal(new[] { V(0, 0, 2), V(0.1f, 0, 2), V(0, 0.1f, 2) }, vertices);
        // Triangles wholly behind the camera or beyond depth 10 add nothing.
        Assert.Equal(0, clipper.Clip(V(0, 0, -1), V(1, 0, -1), V(0, 1, -1), vertices, indices, 10));
        Assert.Equal(0, clipper.Clip(V(0, 0, 11), V(1, 0, 11), V(0, 1, 11), vertices, indices, 10));
        // One corner at depth 0.05 is cut away at depth 0.15, which leaves a quadrilateral that
        // comes back as two triangles. Six new vertices are appended with sequential indices, so
        // no vertex is shared.
        Assert.Equal(2, clipper.Clip(V(0, 0, 0.05f, 0), V(0.1f, 0.05f, 2, 1), V(-0.1f, 0.05f, 2, 1), vertices, indices, 10));
        Assert.Equal(9, vertices.Count);
        Assert.All(vertices.Skip(3), v => Assert.InRange(v.Position.Z, 0.1499f, 2));
        // The cut on the edge from z 0.05 (u 0) to z 2 (u 1) lies at t = (0.15 - 0.05) / 1.95,
        // about 0.051, and U is interpolated by the same fraction.
        Assert.Contains(vertices, v => MathF.Abs(v.Position.Z - 0.15f) < 1e-4f && MathF.Abs(v.UV.X - 0.1f / 1.95f) < 1e-3f);
        Assert.Equal(Enumerable.Range(0, 9), indices);
        // The same triangle reports one triangle rather than two when the last argument is 1
        // instead of 10.
        Assert.Equal(1, clipper.Clip(V(0, 0, 0.05f), V(0.1f, 0.05f, 2), V(-0.1f, 0.05f, 2), vertices, indices, 1));
        // A box centered at depth 5 is inside either way, whether its center is given directly or
        // through a translation matrix. At depth 5 the horizontal half-width is about 5 · tan 30°
        // · 4/3 ≈ 3.85, so x = 20 is outside.
        Assert.True(clipper.IntersectsBox(new(0, 0, 5), new(0.5f, 0.5f, 0.5f), Matrix4x4.Identity));
        Assert.True(clipper.IntersectsBox(Vector3.Zero, new(0.5f, 0.5f, 0.5f), Matrix4x4.CreateTranslation(0, 0, 5)));
        Assert.False(clipper.IntersectsBox(new(0, 0, -5), new(0.5f, 0.5f, 0.5f), Matrix4x4.Identity));
        Assert.False(clipper.IntersectsBox(new(20, 0, 5), new(0.5f, 0.5f, 0.5f), Matrix4x4.Identity));
    }

    /// <summary>
    /// Only a triangle lying in the added plane at height -0.5 counts as covered. Triangles 0.2
    /// above or below it do not.
    /// </summary>
    [Theory]
    [InlineData(-0.5f, true)]
    [InlineData(-0.3f, false)]
    [InlineData(-0.7f, false)]
    public void CoverageIsOnTheSameSurfaceOnly(float height, bool covered)
    {
        var coverage = new SurfaceCoverage(60, 4f / 3);
        var (a, b, c) = (new Vector3(-0.1f, height, 2), new Vector3(0.1f, height, 2), new Vector3(0, height, 2.2f));
        // Empty coverage covers nothing.
        Assert.False(coverage.Covers(a, b, c));
        coverage.Add(new(-2, -0.5f, 1), new(2, -0.5f, 1), new(0, -0.5f, 4));
        Assert.Equal(covered, coverage.Covers(a, b, c));
    }

    [Fact]
    public void DuplicateGroundIsRemoved()
    {
        var data = new PhotoData();
        data.Parts.Add(Part(0, false, Triangle(0.5f, 0, 2, 0.5f)));
        data.Parts.Add(Part(7, false, Triangle(-1.2f, 0, 3, 0.5f)));
        data.Parts.Add(Part(0, true, Triangle(0.5f, 0, 2, 0.1f).Concat(Triangle(-1.2f, 0, 3, 0.1f)).ToArray()));
        data.Parts.Add(Part(0, true, Triangle(-1.2f, 0, 3, 0.1f).Concat(Triangle(0, 1, 4, 0.1f)).ToArray()));
        // Part 2 loses the triangle lying on part 0 and keeps the one on body 7's part. Part 3
        // loses its copy of that kept triangle and keeps the one at (0, 1, 4), so two are removed.
        // The survivors keep their indices 3, 4, 5, so vertex arrays are not renumbered.
        Assert.Equal(2, PhotoSurfaces.RemoveDuplicates(data));
        Assert.Equal(new[] { 3, 3, 3, 3 }, data.Parts.Select(p => p.Indices[0].Length));
        Assert.Equal(new[] { 3, 4, 5 }, data.Parts[2].Indices[0]);
        Assert.Equal(new[] { 3, 4, 5 }, data.Parts[3].Indices[0]);
    }

    /// <summary>
    /// The cards are refused when they sit 0.02 away on either side, have zero width or negative
    /// height, have a NaN position, or come with a 180° field of view.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 0.02f, 0.32f, 0.24f, 60)]
    [InlineData(0, 0, -0.02f, 0.32f, 0.24f, 60)]
    [InlineData(0, 0, 0.5f, 0, 0.24f, 60)]
    [InlineData(0, 0, 0.5f, 0.32f, -1, 60)]
    [InlineData(float.NaN, 0, 0.5f, 0.32f, 0.24f, 60)]
    [InlineData(0, 0, 0.5f, 0.32f, 0.24f, 180)]
    public void AlignmentRefusesACardEdgeOnOrOfNoSize(float x, float y, float z, float width, float height, float fov)
    {
        var error = Assert.Throws<ArgumentException>(() => PhotoAlignment.Create(new(x, y, z), width, height, fov, 4f / 3));
        Assert.Equal("Hold the picture facing your view.", error.Message);
    }

    [Theory]
    [InlineData(0.5f)]
    [InlineData(-0.5f)]
    public void AlignmentMapsTheFrameOntoTheCard(float distance)
    {
        var offset = new Vector3(0.1f, -0.05f, distance);
        var matrix = PhotoAlignment.Create(offset, 0.32f, 0.24f, 60, 4f / 3);
        // Depth is where a 0.24-tall card fills a 60° vertical view: 0.24 / (2 · tan 30°) ≈ 0.208.
        // The top-right frame corner at depth 3 must land on the card's corner, offset + (0.16,
        // 0.12), scaled by 3 / 0.208 ≈ 14.4. A card behind the view (distance -0.5) maps the same
        // way.
        float depth = 0.24f / (2 * MathF.Tan(MathF.PI / 6)), tan = MathF.Tan(MathF.PI / 6), z = 3;
        var corner = Vector3.Transform(new Vector3(z * tan * 4 / 3, z * tan, z), matrix);
        var expected = z / depth * (offset + new Vector3(0.16f, 0.12f, 0));
        Assert.True(Vector3.Distance(expected, corner) < 1e-4f, $"{corner} is not {expected}");
    }

    /// <summary>
    /// The first Update records only the hand's yaw (30°) and returns yaw · tilt, whatever the
    /// pitch. Later hand motion is applied relative to the calibrated hand. The third argument adds
    /// a turn about Y after the yaw. Reset makes the next Update calibrate again, here to -45°.
    /// </summary>
    [Theory]
    [InlineData(20)]
    [InlineData(90)]
    public void PlacementPoseCalibratesOnTheHand(float pitch)
    {
        var pose = new PlacementPose();
        var (yaw, tilt) = (Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 6), Quaternion.CreateFromAxisAngle(Vector3.UnitX, 0.2f));
        var hand = Quaternion.CreateFromYawPitchRoll(MathF.PI / 6, pitch * MathF.PI / 180, 0);
        var lifted = Quaternion.CreateFromAxisAngle(Vector3.UnitX, 0.3f) * hand;
        Same(yaw * tilt, pose.Update(hand, tilt, 0));
        Same(lifted * Quaternion.Inverse(hand) * yaw * tilt, pose.Update(lifted, tilt, 0));
        Same(yaw * Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 2) * tilt, pose.Update(hand, tilt, 90));
        pose.Reset();
        var turned = Quaternion.CreateFromYawPitchRoll(-MathF.PI / 4, pitch * MathF.PI / 180, 0);
        Same(Quaternion.CreateFromAxisAngle(Vector3.UnitY, -MathF.PI / 4) * tilt, pose.Update(turned, tilt, 0));
    }

    /// <summary>
    /// Compares by the absolute dot product, because q and -q are the same rotation.
    /// </summary>
    private static void Same(Quaternion expected, Quaternion actual) =>
        Assert.True(MathF.Abs(Quaternion.Dot(expected, actual)) > 0.9999f, $"{actual} is not {expected}");
}
