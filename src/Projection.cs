/*
 * Builds a ghost preview of a photo's parts under one root, then can turn that same hierarchy into
 * physical world objects. The constructor makes one Surface renderer per part, grouping parts with
 * a nonzero BodyId under a shared Prop object. Move positions the preview relative to a hand, and
 * AlignThroughCard bakes a card-and-eye alignment into cloned meshes. The Place coroutine then
 * swaps in real materials, adds colliders and rigidbodies, and passes each Prop's rigidbody to
 * PropGrip.Install. Dispose destroys the root and the cloned meshes and materials, and releases
 * the photo retained in the constructor.
 */
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using MelonLoader;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Viewfinder;

// A projected ghost copy of a photo's contents. It can be aligned through the picture and is then placed
// as ordinary world objects, so the player can physically pick them up.
internal sealed class Projection : IDisposable
{
    private readonly Photo photo;
    /// <summary>
    /// One renderer per photo part, added in the same order as photo.Parts, so index i here and in
    /// alignedMaterials always refers to part i.
    /// </summary>
    private readonly List<MeshRenderer> renderers = new();
    /// <summary>
    /// Prop objects keyed by BodyId; parts sharing a nonzero id share one entry and later one
    /// rigidbody.
    /// </summary>
    private readonly Dictionary<int, GameObject> props = new();
    /// <summary>
    /// Meshes and material copies made by AlignThroughCard; scene objects only reference them, so
    /// Dispose destroys them separately.
    /// </summary>
    private readonly List<UnityEngine.Object> assets = new();
    /// <summary>
    /// Per-part material arrays, present only for parts with a projected material; Place uses them
    /// instead of the photo's originals.
    /// </summary>
    private readonly Dictionary<int, Material[]> alignedMaterials = new();
    private bool disposed;

    public GameObject Root { get; }
    public bool Placed { get; private set; }

    public Projection(Photo photo, bool visible = true)
    {
        this.photo = photo;
        photo.Retain();
        Root = new GameObject("Viewfinder.Preview");
        // Kept inactive while children are added, so a half-built preview never renders; the
        // visible flag is applied only after every part succeeded.
        Root.SetActive(false);
        try
        {
            foreach (var part in photo.Parts)
            {
                Transform parent = Root.transform;
                // BodyId 0 parts are parented straight to Root and stay static; any other id gets
                // one Prop object, created on first use at that body's center.
                if (part.BodyId != 0)
                {
                    if (!props.TryGetValue(part.BodyId, out var body))
                    {
                        body = new GameObject("Prop");
                        body.transform.SetParent(Root.transform, false);
                        body.transform.localPosition = photo.Bodies[part.BodyId].Center;
                        props.Add(part.BodyId, body);
                    }
                    parent = body.transform;
                }
                var surface = new GameObject("Surface");
                surface.transform.SetParent(parent, false);
                surface.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                var renderer = surface.AddComponent<MeshRenderer>();
                // Every material slot gets the same ghost material, keeping one slot per submesh
                // while hiding the real look until Place restores it.
                renderer.sharedMaterials = part.Materials.Select(_ => part.Ghost).ToArray();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderers.Add(renderer);
            }
            Root.SetActive(visible);
        }
        catch { Dispose(); throw; }
    }

    public void Move(Transform hand, float distance, float scale, Quaternion rotation)
    {
        // The target lies distance ahead of the hand; Root is shifted back along the rotated
        // forward axis by Anchor times scale so that point of the scaled preview lands on the
        // target. Example: Anchor 2 and scale 0.1 put Root 0.2 units behind the target.
        Vector3 target = hand.position + hand.forward * distance;
        Root.transform.SetPositionAndRotation(
            target - rotation * (Vector3.forward * photo.Anchor * scale), rotation);
        Root.transform.localScale = Vector3.one * scale;
    }

    /// <summary>
    /// Applies only the upper 3x3 part of the matrix, since TransformNormal skips translation;
    /// System.Numerics uses row vectors, so the result is the value times the matrix.
    /// </summary>
    private static Vector3 Point(Vector3 value, System.Numerics.Matrix4x4 transform)
    {
        var result = System.Numerics.Vector3.TransformNormal(
            new System.Numerics.Vector3(value.x, value.y, value.z), transform);
        return new Vector3(result.X, result.Y, result.Z);
    }

    public void AlignThroughCard(Transform image, Vector3 eye, float scale)
    {
        // Throws if cloned assets already exist or the projection is placed, so alignment happens
        // at most once and before Place.
        if (assets.Count != 0 || Placed) throw new InvalidOperationException("Photo placement is already prepared.");
        // Eye-to-card offset expressed in the card's own axes, with the card's world rotation
        // removed.
        Vector3 local = Quaternion.Inverse(image.rotation) * (image.position - eye);
        // World lengths of the card's local unit x and y axes, so any scaling of the card
        // transform feeds into the alignment.
        float cardWidth = image.TransformVector(Vector3.right).magnitude;
        float cardHeight = image.TransformVector(Vector3.up).magnitude;
        var full = PhotoAlignment.Create(new System.Numerics.Vector3(local.x, local.y, local.z), cardWidth, cardHeight, CaptureJob.FieldOfView, CaptureJob.Aspect);
        System.Numerics.Matrix4x4.Invert(full, out var inverse);
        // Normals use the inverse transpose, which keeps them perpendicular to surfaces under
        // non-uniform scale or shear.
        var normal = System.Numerics.Matrix4x4.Transpose(inverse);
        // A negative determinant means the matrix mirrors space, which reverses triangle winding.
        bool mirrored = full.GetDeterminant() < 0f;
        for (int index = 0; index < photo.Parts.Count; index++)
        {
            var part = photo.Parts[index];
            // Each part gets its own mesh clone so the photo's shared mesh stays untouched.
            var mesh = UnityEngine.Object.Instantiate(part.Mesh);
            assets.Add(mesh);
            mesh.name = "Viewfinder.Aligned";
            var vertices = mesh.vertices.Select(value => Point(value, full)).ToArray();
            var normals = mesh.normals.Select(value => Point(value, normal).normalized).ToArray();
            mesh.vertices = vertices;
            mesh.normals = normals;
            if (mirrored)
            {
                for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
                {
                    var triangles = mesh.GetTriangles(submesh).ToArray();
                    for (int vertex = 0; vertex < triangles.Length; vertex += 3)
                        (triangles[vertex], triangles[vertex + 1]) = (triangles[vertex + 1], triangles[vertex]);
                    mesh.SetTriangles(triangles, submesh, false);
                }
            }
            // Only parts with at least one material whose _Projected float exceeds 0.5 get
            // per-part material copies.
            if (part.Materials.Any(material => material.HasProperty("_Projected") && material.GetFloat("_Projected") > 0.5f))
            {
                // undo starts from identity and takes the x scale M11, the z-row terms M31 and M32
                // moved into column 2 of Unity's column-vector layout, and M33; the y row stays
                // identity. Its inverse goes to every copied projected material.
                var undo = Matrix4x4.identity;
                undo.m00 = full.M11; undo.m02 = full.M31;
                undo.m12 = full.M32; undo.m22 = full.M33;
                undo = undo.inverse;
                var materials = part.Materials.Select(material =>
                {
                    // Non-projected slots keep the shared original; projected ones get a copy with
                    // _Aligned set, owned through assets.
                    if (!material.HasProperty("_Projected") || material.GetFloat("_Projected") < 0.5f) return material;
                    var copy = new Material(material);
                    assets.Add(copy);
                    copy.SetFloat("_Aligned", 1f);
                    copy.SetMatrix("_PhotoInverse", undo);
                    return copy;
                }).ToArray();
                alignedMaterials.Add(index, materials);
            }
            // Bounds and tangents are recomputed because vertices and normals changed; Place later
            // reuses this mesh for the collider.
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            renderers[index].GetComponent<MeshFilter>().sharedMesh = mesh;
        }
        foreach (var prop in props)
            prop.Value.transform.localPosition = Point(photo.Bodies[prop.Key].Center, full);
        // Root sits at the eye with the card's rotation, the same frame in which local was
        // computed above.
        Root.transform.SetPositionAndRotation(eye, image.rotation);
        Root.transform.localScale = Vector3.one * scale;
    }

    /// <summary>
    /// Coroutine that converts the preview in place, yielding after every fourth part (indices 3,
    /// 7, 11, ...) to spread collider creation over frames. Placed is set only at the end, so a
    /// coroutine stopped midway leaves it false.
    /// </summary>
    public IEnumerator Place()
    {
        if (Placed) yield break;
        Root.name = "Viewfinder.Placed";
        // Root stays inactive while components are added, so no half-configured collider or body
        // joins the simulation.
        Root.SetActive(false);
        var bodies = new List<Rigidbody>();
        foreach (var prop in props)
        {
            var body = prop.Value;
            var photoBody = photo.Bodies[prop.Key];
            var rigidbody = body.AddComponent<Rigidbody>();
            // Bodies start kinematic without gravity so nothing moves while colliders are built;
            // they become dynamic once grips are installed.
            rigidbody.isKinematic = true;
            rigidbody.useGravity = false;
            rigidbody.mass = photoBody.Mass;
            rigidbody.drag = photoBody.Drag;
            rigidbody.angularDrag = photoBody.AngularDrag;
            rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
            bodies.Add(rigidbody);
        }
        var convexColliders = new List<MeshCollider>();
        for (int index = 0; index < renderers.Count; index++)
        {
            var part = photo.Parts[index];
            // Uses the aligned copies when AlignThroughCard made any, otherwise the photo's
            // originals, then restores per-renderer and per-slot property blocks and lightmap
            // data.
            renderers[index].sharedMaterials = alignedMaterials.TryGetValue(index, out var materials)
                ? materials : part.Materials;
            renderers[index].SetPropertyBlock(part.Properties);
            // Stops at the shorter of Slots and Materials, so no property block targets a slot the
            // renderer lacks.
            for (int slot = 0; slot < part.Slots.Length && slot < part.Materials.Length; slot++)
                if (!part.Slots[slot].isEmpty) renderers[index].SetPropertyBlock(part.Slots[slot], slot);
            renderers[index].lightmapIndex = part.LightmapIndex;
            renderers[index].lightmapScaleOffset = part.LightmapScaleOffset;
            var collider = renderers[index].gameObject.AddComponent<MeshCollider>();
            // Only prop parts get convex colliders, which a non-kinematic rigidbody needs; static
            // parts keep a concave mesh collider.
            collider.convex = part.BodyId != 0;
            collider.sharedMesh = renderers[index].GetComponent<MeshFilter>().sharedMesh;
            collider.sharedMaterial = part.ContactMaterial;
            if (collider.convex) convexColliders.Add(collider);
            if (index % 4 == 3) yield return null;
        }
        // Activated and synced so collider.bounds reflects each convex collider's world-space
        // result.
        Root.SetActive(true);
        Physics.SyncTransforms();
        foreach (var collider in convexColliders)
        {
            var bounds = collider.bounds;
            // A convex collider whose world bounds are essentially empty (size under about 1e-4)
            // is disabled and replaced by a box over the mesh bounds, each axis at least 0.01; a
            // flat mesh of size (1, 0, 1) gets a box of (1, 0.01, 1).
            if (bounds.size.sqrMagnitude > 1e-8f) continue;
            var mesh = collider.sharedMesh.bounds;
            collider.enabled = false;
            var box = collider.gameObject.AddComponent<BoxCollider>();
            box.center = mesh.center;
            box.size = new Vector3(Mathf.Max(.01f, mesh.size.x), Mathf.Max(.01f, mesh.size.y), Mathf.Max(.01f, mesh.size.z));
            box.sharedMaterial = collider.sharedMaterial;
        }
        // Deactivated again because PropGrip.Install throws on an active object.
        Root.SetActive(false);
        foreach (var body in bodies)
        {
            body.isKinematic = false;
            body.useGravity = true;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            PropGrip.Install(body);
        }
        // Reactivating, syncing transforms and waking the bodies starts the simulation with the
        // final colliders in place.
        Root.SetActive(true);
        Physics.SyncTransforms();
        foreach (var body in bodies) body.WakeUp();
        int active = renderers.Count(renderer => renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy);
        MelonLogger.Msg($"[Viewfinder] Placement: {active}/{renderers.Count} renderers active, {bodies.Count} props.");
        Placed = true;
    }

    public void Dispose()
    {
        // The flag makes repeated calls return early, so the photo is released only once.
        if (disposed) return;
        disposed = true;
        if (Root != null)
        {
            // Any hand still holding a placed prop is detached before the hierarchy goes away.
            foreach (var host in Root.GetComponentsInChildren<InteractableHost>(true))
                if (host != null && host.IsAttached) host.ForceDetach(true);
            // Deactivating hides the root at once, since Destroy takes effect only at the end of
            // the frame.
            Root.SetActive(false);
            UnityEngine.Object.Destroy(Root);
        }
        // Cloned meshes and material copies are separate assets, so destroying Root alone does not
        // free them.
        foreach (var asset in assets) if (asset != null) UnityEngine.Object.Destroy(asset);
        assets.Clear();
        photo.Release();
    }
}

/// <summary>
/// Gives a rigidbody's object the Marrow entity, body, host and grip components it needs to be
/// grabbed and thrown by hand.
/// </summary>
internal static class PropGrip
{
    // Builds Marrow's complete runtime component graph by hand on an inactive object.
    public static InteractableHost Install(Rigidbody body, Bounds? gripBounds = null)
    {
        var root = body.gameObject;
        if (root.activeInHierarchy) throw new InvalidOperationException("Grip setup requires an inactive object.");
        // Solid colliders are gathered before the grip trigger is added, so the trigger is never
        // among them.
        var colliders = root.GetComponentsInChildren<Collider>(true).Where(c => c.enabled && !c.isTrigger).ToArray();
        var filters = root.GetComponentsInChildren<MeshFilter>(true);
        // Without gripBounds, the first mesh corner seeds bounds and all eight corners of every
        // mesh's bounds, mapped into root-local space, extend it; with no mesh it stays the
        // default zero box at the origin. Example: a unit cube mesh under a child scaled 2 gives
        // size 2.
        var bounds = gripBounds ?? default;
        bool needsBounds = gripBounds == null;
        foreach (var filter in filters)
        {
            if (gripBounds.HasValue || filter.sharedMesh == null) continue;
            var local = filter.sharedMesh.bounds;
            var localToRoot = root.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = local.center + Vector3.Scale(local.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                Vector3 transformed = localToRoot.MultiplyPoint3x4(point);
                if (needsBounds) { bounds = new Bounds(transformed, Vector3.zero); needsBounds = false; }
                else bounds.Encapsulate(transformed);
            }
        }
        // Layer indices are looked up by name, with fixed numbers used when a name is missing.
        int dynamicLayer = LayerMask.NameToLayer("Dynamic");
        if (dynamicLayer < 0) dynamicLayer = 10;
        root.layer = dynamicLayer;
        foreach (var child in colliders) child.gameObject.layer = dynamicLayer;
        var poolee = root.AddComponent<Poolee>();
        var entity = root.AddComponent<MarrowEntity>();
        entity._poolee = poolee;
        entity._tags = new Il2CppSLZ.Marrow.Warehouse.TagList();
        entity._tags.UpdateCache(true);
        var marrowBody = root.AddComponent<MarrowBody>();
        var host = root.AddComponent<InteractableHost>();

        var gripObject = new GameObject("Grip");
        gripObject.transform.SetParent(root.transform, false);
        int gripLayer = LayerMask.NameToLayer("Interactable");
        gripObject.layer = gripLayer < 0 ? 15 : gripLayer;
        var collider = gripObject.AddComponent<BoxCollider>();
        collider.center = bounds.center;
        // The trigger is the object's bounds grown by 0.06 per axis, 0.03 past each face, so a
        // hand can grab slightly outside the surface.
        collider.size = bounds.size + Vector3.one * 0.06f;
        collider.isTrigger = true;
        var grip = gripObject.AddComponent<GenericGrip>();
        grip.gripColliders = new Collider[] { collider };
        grip.additionalGripColliders = colliders;
        grip.targetTransform = gripObject.transform;
        grip.primaryMovementAxis = Vector3.up;
        grip.secondaryMovementAxis = Vector3.forward;
        grip.priority = 1f;
        grip.radius = 0.08f;
        grip.defaultGripDistance = float.PositiveInfinity;
        grip.minBreakForce = float.PositiveInfinity;
        grip.maxBreakForce = float.PositiveInfinity;
        grip.isThrowable = true;
        grip.gripOptions = (InteractionOptions)9;
        // Takes pose and curve from each scene grip that has a pose, stopping at the first
        // GenericGrip, so the last match wins when none is generic; then any loaded HandPose,
        // preferring a name containing generic; then a linear curve from (-180, -30) to (180, 30).
        foreach (var candidate in UnityEngine.Object.FindObjectsOfType<Grip>())
            if (candidate.handPose != null) { grip.handPose = candidate.handPose; grip.handleAmplifyCurve = candidate.handleAmplifyCurve;
                if (candidate.TryCast<GenericGrip>() != null) break; }
        if (grip.handPose == null)
        {
            foreach (var candidate in Resources.FindObjectsOfTypeAll<HandPose>())
            {
                if (candidate == null) continue;
                grip.handPose = candidate;
                if (candidate.name.Contains("generic", StringComparison.OrdinalIgnoreCase)) break;
            }
        }
        if (grip.handleAmplifyCurve == null)
            grip.handleAmplifyCurve = AnimationCurve.Linear(-180f, -30f, 180f, 30f);

        // Validate runs first and the collider, trigger and bounds fields are assigned after it,
        // so these hand-built values are what remain.
        marrowBody.Validate(body, entity);
        marrowBody._colliders = colliders;
        marrowBody._triggers = new Collider[] { collider };
        marrowBody._bounds = bounds;
        host._marrowBody = marrowBody;
        host.marrowEntity = entity;
        host.IsStatic = false;
        grip.Host = host.Cast<IGrippable>();

        // The entity is wired last, with this single body as its anchor and no joints, and its
        // pose cache is validated before the grip is bound to it.
        entity._originalScale = root.transform.localScale;
        entity._bodies = new MarrowBody[] { marrowBody };
        entity._anchorBody = marrowBody;
        entity._joints = Array.Empty<MarrowJoint>();
        entity._behaviours = new MarrowBehaviour[] { host };
        entity.ValidatePoseCache();
        grip.SetEntity(entity);
        return host;
    }
}
