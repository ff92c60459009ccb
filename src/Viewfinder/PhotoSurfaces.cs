/*
 * Removes ground-patch triangles that a SurfaceCoverage reports as covered, and returns how many
 * were removed. The coverage is filled first from static parts (BodyId 0) that are not ground.
 * Then each ground part is filtered against it, in list order, and its surviving triangles are
 * added, so an earlier patch hides the matching part of a later one. Parts with a body id are
 * neither tested nor added.
 */
using System.Numerics;

namespace Viewfinder;

// Ground patches are fitted to colliders, and a collider can lie under a surface
// that was captured too, or under an earlier patch; both copies would z-fight.
internal static class PhotoSurfaces
{
    /// <summary>
    /// Replaces only the ground parts that lost a triangle. The count covers all submeshes of all
    /// parts and is 0 when nothing was covered.
    /// </summary>
    public static int RemoveDuplicates(PhotoData data)
    {
        var coverage = new SurfaceCoverage(CaptureJob.FieldOfView, CaptureJob.Aspect);
        foreach (var part in data.Parts)
            if (part.BodyId == 0 && !IsGround(part)) Add(coverage, part.Vertices, part.Indices);

        int removed = 0;
        for (int p = 0; p < data.Parts.Count; p++)
        {
            var part = data.Parts[p];
            if (!IsGround(part)) continue;
            int before = removed;
            var indices = new int[part.Indices.Length][];
            for (int s = 0; s < indices.Length; s++)
            {
                int[] source = part.Indices[s];
                var kept = new List<int>(source.Length);
                // Steps one whole triangle at a time. One or two trailing indices that do not form
                // a full triangle never reach kept, so they are dropped.
                for (int i = 0; i + 2 < source.Length; i += 3)
                {
                    Vector3 a = part.Vertices[source[i]].Position, b = part.Vertices[source[i + 1]].Position, c = part.Vertices[source[i + 2]].Position;
                    if (coverage.Covers(a, b, c)) removed++;
                    else { kept.Add(source[i]); kept.Add(source[i + 1]); kept.Add(source[i + 2]); }
                }
                indices[s] = kept.ToArray();
            }
            // A part's own triangles only cover the ground parts after it.
            Add(coverage, part.Vertices, indices);
            // The record copy is made only if this part's triangles raised the running count above
            // its value before the part.
            if (removed != before) data.Parts[p] = part with { Indices = indices };
        }
        return removed;
    }

    private static bool IsGround(PhotoData.Part part)
        => part.BodyId == 0 && Array.TrueForAll(part.Materials, material => material.Projected);

    private static void Add(SurfaceCoverage coverage, Vertex[] vertices, int[][] indices)
    {
        foreach (int[] submesh in indices)
            for (int i = 0; i + 2 < submesh.Length; i += 3)
                coverage.Add(vertices[submesh[i]].Position, vertices[submesh[i + 1]].Position, vertices[submesh[i + 2]].Position);
    }
}
