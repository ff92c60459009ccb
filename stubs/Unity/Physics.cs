// Stand-in for UnityEngine's physics and terrain: colliders, rigidbodies as data holders, and Physics.Raycast over the enabled,
// non-trigger box, mesh and terrain colliders of active objects. No simulation.
namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

public sealed class PhysicMaterial : Object { }

public struct RaycastHit
{
    public Vector3 point { get; internal set; }
    public Vector3 normal { get; internal set; }
    public float distance { get; internal set; }
    public Collider collider { get; internal set; }
}

public abstract class Collider : Behaviour
{
    public bool isTrigger { get; set; }
    public PhysicMaterial sharedMaterial { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    public abstract Bounds bounds { get; }
    // The nearest hit along a unit ray in world space, if any.
    internal abstract bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit);

    // Intersects the ray with triangles given in this collider's local space.
    protected bool RaycastTriangles(Vector3 origin, Vector3 direction, float maxDistance, Vector3[] points, int[] triangles, out RaycastHit hit)
    {
        hit = default;
        var toWorld = transform.localToWorldMatrix;
        float nearest = maxDistance;
        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            Vector3 a = toWorld.MultiplyPoint3x4(points[triangles[i]]), b = toWorld.MultiplyPoint3x4(points[triangles[i + 1]]),
                c = toWorld.MultiplyPoint3x4(points[triangles[i + 2]]);
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(direction, e2);
            float det = Vector3.Dot(e1, p);
            if (Mathf.Abs(det) < 1e-9f) continue;
            Vector3 s = origin - a, q = Vector3.Cross(s, e1);
            float u = Vector3.Dot(s, p) / det, v = Vector3.Dot(direction, q) / det, t = Vector3.Dot(e2, q) / det;
            if (u < 0 || v < 0 || u + v > 1 || t < 0 || t > nearest) continue;
            var normal = Vector3.Cross(e1, e2).normalized;
            nearest = t;
            // Triangles are hit from both sides and the normal is turned to face the ray, whereas
            // Unity's raycasts by default miss the back faces of a mesh collider.
            hit = new RaycastHit { point = origin + direction * t, distance = t, collider = this,
                normal = Vector3.Dot(normal, direction) > 0 ? -normal : normal };
        }
        return hit.collider != null;
    }
}

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    public override Bounds bounds => Physics.WorldBounds(new Bounds(center, size), transform);

    internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        var toLocal = transform.worldToLocalMatrix;
        Vector3 o = toLocal.MultiplyPoint3x4(origin) - center, d = toLocal.MultiplyVector(direction), half = size * 0.5f;
        float enter = 0, exit = float.PositiveInfinity;
        int axis = -1;
        for (int i = 0; i < 3; i++)
        {
            float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, hi = i == 0 ? half.x : i == 1 ? half.y : half.z;
            if (Mathf.Abs(di) < 1e-12f) { if (Mathf.Abs(oi) > hi) return false; continue; }
            float t0 = (-hi - oi) / di, t1 = (hi - oi) / di;
            if (t0 > t1) (t0, t1) = (t1, t0);
            if (t0 > enter) { enter = t0; axis = i; }
            exit = Mathf.Min(exit, t1);
            if (enter > exit) return false;
        }
        if (axis < 0) return false; // starts inside
        var local = o + d * enter;
        var localNormal = axis == 0 ? new Vector3(MathF.Sign(local.x), 0, 0) : axis == 1 ? new Vector3(0, MathF.Sign(local.y), 0) : new Vector3(0, 0, MathF.Sign(local.z));
        var point = transform.TransformPoint(local + center);
        float distance = Vector3.Distance(origin, point);
        if (distance > maxDistance) return false;
        hit = new RaycastHit { point = point, distance = distance, collider = this,
            normal = toLocal.transpose.MultiplyVector(localNormal).normalized };
        return true;
    }
}

public sealed class MeshCollider : Collider
{
    /// <summary>
    /// Only stored: raycasts still test every triangle, where Unity would test the mesh's convex
    /// hull.
    /// </summary>
    public bool convex { get; set; }
    public Mesh sharedMesh { get; set; }
    public override Bounds bounds => Physics.WorldBounds(sharedMesh?.bounds ?? default, transform);

    internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        var mesh = sharedMesh;
        return mesh != null && RaycastTriangles(origin, direction, maxDistance, mesh.vertices,
            Enumerable.Range(0, mesh.subMeshCount).SelectMany(mesh.GetTriangles).ToArray(), out hit);
    }
}

public sealed class TerrainCollider : Collider
{
    public TerrainData terrainData { get; set; }
    public override Bounds bounds => Physics.WorldBounds(new Bounds(terrainData.size * 0.5f, terrainData.size), transform);

    // Marches along the ray over the heightfield, then bisects the crossing.
    internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
    {
        // Holes in terrainData are not consulted, so a ray over a hole still hits the surface,
        // unlike Unity.
        hit = default;
        float Above(float t)
        {
            var local = transform.InverseTransformPoint(origin + direction * t);
            var size = terrainData.size;
            if (local.x < 0 || local.z < 0 || local.x > size.x || local.z > size.z) return float.NaN;
            return local.y - terrainData.GetInterpolatedHeight(local.x / size.x, local.z / size.z);
        }
        float previous = 0;
        for (float t = 0.05f; t <= maxDistance; t += 0.05f)
        {
            float height = Above(t);
            if (!(height <= 0) || !(Above(previous) > 0)) { previous = t; continue; }
            float low = previous, high = t;
            for (int step = 0; step < 20; step++)
            {
                float middle = (low + high) / 2;
                if (Above(middle) > 0) low = middle; else high = middle;
            }
            var local = transform.InverseTransformPoint(origin + direction * high);
            hit = new RaycastHit { point = origin + direction * high, distance = high, collider = this,
                normal = transform.TransformDirection(terrainData.GetInterpolatedNormal(local.x / terrainData.size.x, local.z / terrainData.size.z)) };
            return true;
        }
        return false;
    }
}

/// <summary>
/// Only holds values: velocity, gravity and drag never move the transform, since nothing here steps
/// a simulation.
/// </summary>
public sealed class Rigidbody : Component
{
    public float mass { get; set; } = 1;
    public float drag { get; set; }
    public float angularDrag { get; set; } = 0.05f;
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public RigidbodyInterpolation interpolation { get; set; }
    public CollisionDetectionMode collisionDetectionMode { get; set; }
    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public Vector3 centerOfMass { get; set; }
    public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public void WakeUp() { }
}

public static class Physics
{
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        // UseGlobal is treated like Collide, which matches Unity only while
        // Physics.queriesHitTriggers keeps its default of true.
        hitInfo = default;
        direction = direction.normalized;
        foreach (var collider in Object.FindObjectsOfType<Collider>())
        {
            if (!collider.enabled || (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) ||
                (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
            if (collider.Raycast(origin, direction, maxDistance, out var hit) && (hitInfo.collider == null || hit.distance < hitInfo.distance))
                hitInfo = hit;
        }
        return hitInfo.collider != null;
    }

    /// <summary>
    /// Empty, since nothing here is simulated; in Unity it stops the physics engine colliding the
    /// pair.
    /// </summary>
    public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }
    public static void SyncTransforms() { }

    internal static Bounds WorldBounds(Bounds local, Transform transform)
    {
        var matrix = transform.localToWorldMatrix;
        var box = new Bounds(matrix.MultiplyPoint3x4(local.center), Vector3.zero);
        for (int corner = 0; corner < 8; corner++)
            box.Encapsulate(matrix.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
        return box;
    }
}

public sealed class TerrainData : Object
{
    // Heights in metres on a resolution x resolution grid over size.x by size.z; holes true where the surface is cut away.
    public float[,] heights = new float[2, 2];
    public bool[,] holes = new bool[1, 1];
    public Vector3 size { get; set; } = new(10, 1, 10);
    public int holesResolution => holes.GetLength(0);
    public bool IsHole(int x, int y) => holes[y, x];

    public float GetInterpolatedHeight(float x, float y)
    {
        int last = heights.GetLength(0) - 1;
        float u = Mathf.Clamp01(x) * last, v = Mathf.Clamp01(y) * last;
        int column = Mathf.Min((int)u, last - 1), row = Mathf.Min((int)v, last - 1);
        float fu = u - column, fv = v - row;
        return Mathf.Lerp(Mathf.Lerp(heights[row, column], heights[row, column + 1], fu),
            Mathf.Lerp(heights[row + 1, column], heights[row + 1, column + 1], fu), fv);
    }

    public Vector3 GetInterpolatedNormal(float x, float y)
    {
        const float step = 0.01f;
        float dx = (GetInterpolatedHeight(x + step, y) - GetInterpolatedHeight(x - step, y)) / (2 * step * size.x);
        float dz = (GetInterpolatedHeight(x, y + step) - GetInterpolatedHeight(x, y - step)) / (2 * step * size.z);
        return new Vector3(-dx, 1, -dz).normalized;
    }
}

public sealed class Terrain : Behaviour
{
    public static Terrain[] activeTerrains => FindObjectsOfType<Terrain>().Where(terrain => terrain.isActiveAndEnabled).ToArray();
    public TerrainData terrainData { get; set; }
    public bool drawHeightmap { get; set; } = true;
}
