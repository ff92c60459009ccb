/*
 * Builds projected surfaces for a photo from world geometry that the ordinary mesh capture misses,
 * and hands each one to the add callback as photo-space vertex and index lists with one shared
 * material textured by the photo. Terrain samples each active terrain's heightmap on a grid over
 * the photo's footprint and skips cells marked as holes. Fallback casts a lattice of rays through
 * the frame and groups the hits into one patch per collider. Both are coroutines that yield
 * between rows or batches, and both draw on the photo's shared triangle count, stopping at Limit.
 * Fallback skips terrain colliders only after Terrain has shipped at least one terrain, so running
 * Terrain first avoids doubled ground.
 */
using System.Collections;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Vector2 = System.Numerics.Vector2;
using Vector3 = UnityEngine.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace Viewfinder;

// World geometry beyond ordinary game meshes: terrain heightfields and
// colliders whose geometry was not captured as a mesh.
internal sealed class GroundCapture
{
    readonly Photo photo;
    readonly Matrix4x4 toPhoto;
    /// <summary>
    /// Photo-to-world transform, used to place the footprint corners and the ray origin and
    /// directions in the world.
    /// </summary>
    readonly Matrix4x4 toWorld;
    readonly float depth;
    readonly Clipper clipper;
    readonly Action<List<Vertex>, List<int>[], Material> add;
    readonly Material material;
    /// <summary>
    /// Cap on photo.Triangles shared by both passes; each clip is handed the remaining allowance,
    /// so once the cap is reached no more triangles are added.
    /// </summary>
    const int Limit = 100_000;
    const float FovDegrees = CaptureJob.FieldOfView;
    const float FovRadians = 1.0471976f;
    const float AspectRatio = CaptureJob.Aspect;
    /// <summary>
    /// The fallback lattice has (48 + 1) × (36 + 1) = 1813 points, each one ray.
    /// </summary>
    const int GridWidth = 48, GridHeight = 36;

    /// <summary>
    /// Counts shipped terrains; Fallback reads it to decide whether terrain colliders are skipped.
    /// </summary>
    public int Terrains { get; private set; }
    public int Patches { get; private set; }

    public GroundCapture(Photo photo, Matrix4x4 toPhoto, float depth,
        Clipper clipper, Action<List<Vertex>, List<int>[], Material> add)
    {
        this.photo = photo; this.toPhoto = toPhoto;
        toWorld = toPhoto.inverse;
        this.depth = depth; this.clipper = clipper; this.add = add;
        // One material serves every terrain grid and patch; it is textured with the photo image,
        // flagged as projected, and registered with the photo through Own.
        material = DisplayAssets.NewSurface();
        material.mainTexture = photo.Image;
        material.SetFloat("_Projected", 1);
        photo.Own(material);
    }

    // Terrains ship as grids over the photo's footprint, masked by the hole map.
    public IEnumerator Terrain()
    {
        var terrains = UnityEngine.Terrain.activeTerrains;
        for (int n = 0; n < terrains.Length; n++)
        {
            var terrain = terrains[n];
            // Terrains that are missing, disabled, not drawing their heightmap or without data are
            // skipped.
            if (terrain == null || !terrain.isActiveAndEnabled ||
                !terrain.drawHeightmap || terrain.terrainData == null) continue;
            var data = terrain.terrainData;
            // Composes terrain-local to photo space, so the local box from the origin to data.size
            // can be tested against the clipper directly.
            var transform = toPhoto * terrain.transform.localToWorldMatrix;
            var size = data.size;
            var bounds = new Bounds(size * 0.5f, size);
            if (!clipper.IntersectsBox(bounds.center.ToNumerics(),
                bounds.extents.ToNumerics(), transform.ToNumerics())) continue;

            // Cover the photo's own footprint from the near to the far depth,
            // and cap each axis at 80 cells.
            var low = Vector3.positiveInfinity;
            var high = Vector3.negativeInfinity;
            // tan is the half-height of the view at unit depth and half is the half-width; scaling
            // both by a depth gives the frame corner at that depth.
            var tan = Mathf.Tan(FovRadians * 0.5f);
            var half = tan * AspectRatio;
            foreach (var corner in new[] { 0.15f, depth })
                foreach (var u in new[] { -1, 1 })
                    foreach (var v in new[] { -1, 1 })
                    {
                        // Each of the eight corners, at depth 0.15 and at the far depth, goes from
                        // photo space to world space and then into the terrain's local space,
                        // where the bounding box is grown.
                        var p = terrain.transform.InverseTransformPoint(
                            toWorld.MultiplyPoint3x4(
                                new Vector3(v * half * corner, u * tan * corner, corner)));
                        low = Vector3.Min(low, p); high = Vector3.Max(high, p);
                    }
            // Clamping to the terrain's extent keeps samples on the heightmap; a footprint that
            // falls off the terrain collapses below 0.01 on an axis and is skipped.
            float minX = Mathf.Clamp(low.x, 0, size.x), maxX = Mathf.Clamp(high.x, 0, size.x);
            float minZ = Mathf.Clamp(low.z, 0, size.z), maxZ = Mathf.Clamp(high.z, 0, size.z);
            if (maxX - minX < 0.01f || maxZ - minZ < 0.01f) continue;
            // Cells are about 0.4 units wide, with at least 2 and at most 80 per axis: a 10-unit
            // span gives 10 / 0.4 = 25 columns, while a 50-unit span would need 125 and is held at
            // 80.
            int columns = Mathf.Clamp(Mathf.CeilToInt((maxX - minX) / 0.4f), 2, 80);
            int rows = Mathf.Clamp(Mathf.CeilToInt((maxZ - minZ) / 0.4f), 2, 80);
            // Vertices are stored row-major with columns + 1 per row, so a 25 × 20 grid holds 26 ×
            // 21 = 546 samples.
            var grid = new Vertex[(columns + 1) * (rows + 1)];

            for (int row = 0; row <= rows; row++)
            {
                for (int column = 0; column <= columns; column++)
                {
                    float x = Mathf.Lerp(minX, maxX, column / (float)columns);
                    float z = Mathf.Lerp(minZ, maxZ, row / (float)rows);
                    // Heights and normals are sampled at coordinates normalized to 0..1 across the
                    // terrain size.
                    float u = x / size.x, v = z / size.z;
                    float height = data.GetInterpolatedHeight(u, v);
                    // The local point and normal go to world space here, then into photo space
                    // through Vertex.
                    var point = terrain.transform.TransformPoint(new Vector3(x, height, z));
                    var normal = terrain.transform.TransformDirection(
                        data.GetInterpolatedNormal(u, v));
                    grid[row * (columns + 1) + column] = Vertex(point, normal);
                }
                // Yields after every fourth row so that sampling a large grid is spread over
                // frames.
                if (row % 4 == 3) yield return null;
            }

            var vertices = new List<Vertex>();
            var indices = new List<int>();
            // Both loops stop once the photo's triangle budget is spent, leaving the later cells
            // out.
            for (int row = 0; row < rows && photo.Triangles < Limit; row++)
                for (int column = 0; column < columns && photo.Triangles < Limit; column++)
                {
                    // The hole map is read at each cell's center: with holesResolution 256 and u
                    // 0.5, hx is 128; the clamp keeps an index of holesResolution inside the map.
                    float u = Mathf.Lerp(minX, maxX, (column + .5f) / columns) / size.x;
                    float v = Mathf.Lerp(minZ, maxZ, (row + .5f) / rows) / size.z;
                    int hx = Mathf.Clamp((int)(u * data.holesResolution),
                        0, data.holesResolution - 1);
                    int hz = Mathf.Clamp((int)(v * data.holesResolution),
                        0, data.holesResolution - 1);
                    if (data.IsHole(hx, hz)) continue;
                    // a and b are the cell's lower corners and c and d the corners one row up; the
                    // cell is split into triangles a-c-b and b-c-d.
                    int a = row * (columns + 1) + column, b = a + 1, c = a + columns + 1, d = c + 1;
                    Clip(grid[a], grid[c], grid[b], vertices, indices);
                    Clip(grid[b], grid[c], grid[d], vertices, indices);
                }
            // A terrain whose cells were all holes or were all clipped away adds nothing and is
            // not counted.
            if (indices.Count == 0) continue;
            add(vertices, new[] { indices }, material);
            ++Terrains;
            yield return null;
        }
    }

    struct Ground
    {
        public int[] colliders;
        public SurfaceCoverage coverage;
        public Vertex[] samples;
        public Dictionary<int, (List<Vertex> Vertices, List<int> Indices)> patches;
    }

    // Colliders own no readable mesh here, so they are found by rays through a
    // lattice across the frame. Hits are grouped by collider and fit per object.
    public IEnumerator Fallback(HashSet<int> capturedRenderers,
        HashSet<int> capturedMeshes)
    {
        // samples and colliders are filled while the lattice is cast; patches is created
        // afterwards.
        var ground = new Ground
        {
            coverage = new SurfaceCoverage(FovDegrees, AspectRatio)
        };

        // Only parts fixed in the world count as coverage.
        foreach (var part in photo.Parts)
        {
            // AddTriangle compares this coverage against sample positions that Vertex has already
            // moved into photo space.
            if (part.BodyId != 0) continue;
            var points = part.Mesh.vertices.ToArray();
            for (int n = 0; n < part.Mesh.subMeshCount; n++)
            {
                var triangles = part.Mesh.GetTriangles(n).ToArray();
                for (int t = 0; t < triangles.Length; t += 3)
                    ground.coverage.Add(points[triangles[t]].ToNumerics(),
                        points[triangles[t + 1]].ToNumerics(),
                        points[triangles[t + 2]].ToNumerics());
            }
            yield return null;
        }

        // half is the frame's half-height at unit depth and halfX its half-width; origin is the
        // photo's position in the world.
        float half = Mathf.Tan(0.5f * FovRadians);
        float halfX = half * AspectRatio;
        var origin = toWorld.MultiplyPoint3x4(Vector3.zero);
        ground.samples = new Vertex[(GridWidth + 1) * (GridHeight + 1)];
        ground.colliders = new int[ground.samples.Length];
        for (int row = 0; row <= GridHeight; row++)
        {
            for (int column = 0; column <= GridWidth; column++)
            {
                // Each lattice point lies on the plane z = 1 in photo space, spread evenly from
                // one edge of the frame to the other.
                var local = new Vector3(
                    Mathf.Lerp(-halfX, halfX, column / (float)GridWidth),
                    Mathf.Lerp(-half, half, row / (float)GridHeight), 1);
                var ray = local.normalized;
                // Dividing depth by the normalized ray's z makes every ray reach the same far
                // plane: the center ray has z 1 and travels depth, while an edge ray with z 0.8
                // travels 1.25 × depth. Layer 5 is left out of the mask, and trigger colliders are
                // ignored.
                if (!Physics.Raycast(origin, toWorld.MultiplyVector(ray), out var hit,
                    depth / ray.z, ~(1 << 5), QueryTriggerInteraction.Ignore)) continue;
                var collider = hit.collider;
                // Drops hits whose world normal has y below 0.2 (walls, steep slopes and
                // undersides), and anything under a root whose name starts with the Viewfinder.
                // prefix.
                if (collider == null || hit.normal.y < 0.2f ||
                    collider.transform.root.name.StartsWith("Viewfinder.", StringComparison.Ordinal)) continue;

                // Terrains already shipped as grids are not duplicated here.
                if (Terrains > 0 && collider.GetComponent<TerrainCollider>() != null) continue;

                // An interactable hangs its live collider under a moving or
                // tumbling body; fitting a patch to that geometry bakes a brief
                // world-space fragment that drifts away under the interactable.
                var owner = collider.attachedRigidbody;
                if (owner != null && !owner.isKinematic) continue;

                var renderer = collider.GetComponent<Renderer>();
                // A collider that shares its object with an already captured renderer is left out,
                // since that surface is in the photo already.
                if (renderer != null && capturedRenderers.Contains(renderer.GetInstanceID())) continue;

                // Skip colliders whose shared mesh was already captured.
                var mc = collider.GetComponent<MeshCollider>();
                var sharedMesh = mc != null ? mc.sharedMesh : null;
                if (sharedMesh != null && capturedMeshes.Contains(sharedMesh.GetInstanceID())) continue;

                int id = collider.GetInstanceID();
                int index = row * (GridWidth + 1) + column;
                // The hit point is lifted 0.001 along its normal before going into photo space;
                // skipped lattice points keep collider id 0.
                ground.samples[index] = Vertex(hit.point + hit.normal * 0.001f, hit.normal);
                ground.colliders[index] = id;
            }
            if (row % 3 == 2) yield return null;
        }

        // Only a triangle whose three hits belong to the same collider spans
        // one planar surface.
        ground.patches = new Dictionary<int, (List<Vertex>, List<int>)>();
        // Each lattice cell gives two triangles, a-c-b and b-c-d, as in the terrain grid, until
        // the budget runs out.
        for (int row = 0; row < GridHeight && photo.Triangles < Limit; row++)
        {
            for (int column = 0; column < GridWidth && photo.Triangles < Limit; column++)
            {
                int a = row * (GridWidth + 1) + column, b = a + 1,
                    c = a + GridWidth + 1, d = c + 1;
                AddTriangle(a, c, b, ref ground);
                AddTriangle(b, c, d, ref ground);
            }
        }
        // Each collider with clipped triangles is shipped as its own surface and counted in
        // Patches, with one yield after each.
        foreach (var patch in ground.patches.Values)
        {
            if (patch.Indices.Count == 0) continue;
            add(patch.Vertices, new[] { patch.Indices }, material);
            ++Patches;
            yield return null;
        }
    }

    // Moves a world point and normal into photo space.
    Vertex Vertex(Vector3 point, Vector3 normal) =>
        new(toPhoto.MultiplyPoint3x4(point).ToNumerics(),
            Vector3.Normalize(toPhoto.MultiplyVector(normal)).ToNumerics(),
            Vector2.Zero, Vector4.One, default);

    // Clips a triangle to the frustum within the remaining triangle budget.
    void Clip(Vertex a, Vertex b, Vertex c, List<Vertex> vertices, List<int> indices) =>
        photo.Triangles += clipper.Clip(a, b, c, vertices, indices, Limit - photo.Triangles);

    // Only a whole triangle from one collider, not already covered by captured
    // parts, joins that collider's patch.
    void AddTriangle(int a, int b, int c, ref Ground g)
    {
        // Id 0 marks a lattice point with no accepted hit, so a triangle is dropped if any corner
        // has no hit or lies on another collider.
        int id = g.colliders[a];
        if (id == 0 || id != g.colliders[b] || id != g.colliders[c]) return;
        // A triangle already covered by captured world-fixed parts is left out.
        if (g.coverage.Covers(g.samples[a].Position, g.samples[b].Position, g.samples[c].Position))
            return;
        // The tuple holds list references, so the copy from TryGetValue appends to the stored
        // lists.
        if (!g.patches.TryGetValue(id, out var patch))
        {
            patch = (new(), new());
            g.patches.Add(id, patch);
        }
        Clip(g.samples[a], g.samples[b], g.samples[c], patch.Vertices, patch.Indices);
    }
}
