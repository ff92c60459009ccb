/*
 * Takes a photo of the scene from a head or camera transform and rebuilds the visible geometry as
 * new meshes inside a Photo. The constructor starts a MelonLoader coroutine that reads the frame
 * image at end of frame and raycasts for the photo's depth. The caller then calls Step repeatedly
 * to drive Run, which waits for that coroutine and gathers, reads and clips renderer meshes. Both
 * routines share position, rotation, worldToPhoto and the in-progress photo. On success the photo
 * moves to Result until TakeResult hands it over, and Dispose releases whatever is still held.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using BoneLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace Viewfinder;

internal sealed class CaptureJob : IDisposable
{
    public const float FieldOfView = 60f;
    public const float Aspect = 4f / 3f;
    /// <summary>
    /// The capture loops stop at 95,904 triangles (100,000 minus 4,096), while the final Limited
    /// check compares against the full limit.
    /// </summary>
    private const int TriangleLimit = 100000;

    public string Status { get; private set; } = "Taking photo...";
    public bool ImageReady { get; private set; }
    /// <summary>
    /// Prefers the in-progress photo's image, then the result's, so it becomes null once TakeResult
    /// has handed the result over.
    /// </summary>
    public Texture? Image => photo?.Image ?? Result?.Image;
    public Photo? Result { get; private set; }
    private Matrix4x4 worldToPhoto;
    private readonly float depth;
    private Vector3 position;
    private Quaternion rotation;
    private readonly int mask;
    private readonly Transform head;
    private readonly List<Source> sources = [];
    private object? imageRoutine;
    private ScreenPhoto? exposure;
    private Exception? renderError;
    private bool rendered;
    private MeshBuffers? pendingBuffers;
    private Mesh? bakedMesh;
    private Photo? photo;
    private readonly IEnumerator routine;

    public CaptureJob(Transform head, Camera? sourceCamera, float depth)
    {
        this.depth = depth;
        // A supplied camera's transform replaces the head as the viewpoint.
        this.head = sourceCamera != null ? sourceCamera!.transform : head;
        // Covers every layer except 5, and is used both for the depth raycast and for the renderer
        // filter.
        mask = ~(1 << 5);
        // Frame capture starts at once, but Run does no work until the first Step.
        imageRoutine = MelonCoroutines.Start(CaptureFrame(sourceCamera));
        routine = Run();
    }

    /// <summary>
    /// Returns false once Run has finished, and any exception thrown in Run surfaces through this
    /// call.
    /// </summary>
    public bool Step() => routine.MoveNext();

    private IEnumerator CaptureFrame(Camera? source)
    {
        Texture2D? image = null;
        try
        {
            position = head.position;
            rotation = head.rotation;
            // Inverting the head pose maps world points into photo space, where the capture
            // position is the origin and the axes follow the head rotation.
            worldToPhoto = Matrix4x4.TRS(position, rotation, Vector3.one).inverse;
            exposure = new ScreenPhoto(source, position, rotation);
        }
        catch (Exception error) { renderError = error; }
        // Clearing imageRoutine keeps Dispose from stopping a finished coroutine, and Run throws
        // on its next Step because renderError is set.
        if (renderError != null) { imageRoutine = null; yield break; }

        yield return null;
        // Waits one frame and then for end of frame before the exposure is read back.
        yield return new WaitForEndOfFrame();
        try
        {
            image = exposure!.Read();
            var ray = rotation * Vector3.forward;
            // The default depth is half the capture depth, capped at 4, so depth 10 gives 4 and
            // depth 6 gives 3. A hit replaces it with its distance clamped to [1, depth], so a hit
            // at 0.4 gives 1.
            var cameraDepth = Mathf.Min(4f, depth * .5f);
            if (Physics.Raycast(position, ray, out var hit, depth, mask, QueryTriggerInteraction.Ignore))
                cameraDepth = Mathf.Clamp(hit.distance, 1f, depth);
            // Multiplying by the inverse yaw strips the heading, so the photo keeps only the pitch
            // and roll of the view.
            var photoYaw = Quaternion.Euler(0, rotation.eulerAngles.y, 0);
            photo = new Photo(image, Quaternion.Inverse(photoYaw) * rotation, cameraDepth);
            // Ownership of the texture now belongs to photo, so the finally block must not destroy
            // it.
            image = null;
            rendered = true;
        }
        catch (Exception error) { renderError = error; }
        finally
        {
            // Destroys the texture only when Read succeeded but a later step threw.
            if (image != null) UnityEngine.Object.Destroy(image);
            exposure?.Dispose();
            exposure = null;
            imageRoutine = null;
        }
    }

    public Photo TakeResult()
    {
        // The result can be taken once. Afterwards Result is null, so a second call throws and
        // Dispose no longer releases the photo.
        var result = Result ?? throw new InvalidOperationException("The photo is not ready.");
        Result = null;
        return result;
    }

    private IEnumerator Run()
    {
        // The 5-second timeout counts from the first Step, not from construction.
        var started = Environment.TickCount64;
        while (!rendered)
        {
            if (renderError != null) throw new InvalidOperationException("Photo rendering failed.", renderError);
            if (Environment.TickCount64 > started + 5000)
                throw new TimeoutException("The photo camera did not receive a render frame.");
            yield return null;
        }
        ImageReady = true;

        var camera = new Clipper(FieldOfView, Aspect, .15f, depth);
        var toPhoto = MeshReader.ToNumerics(worldToPhoto);

        // Collects renderers that appear only at LOD levels above 0 so they can be skipped.
        // ExceptWith keeps any renderer that is also listed at level 0, and renderers in no LOD
        // group are unaffected.
        var staticLod = new HashSet<int>();
        var fullLod = new HashSet<int>();
        foreach (var group in UnityEngine.Object.FindObjectsOfType<LODGroup>())
        {
            var levels = group.GetLODs();
            for (var level = 0; level < levels.Length; level++)
                foreach (var renderer in levels[level].renderers)
                    if (renderer != null) (level == 0 ? fullLod : staticLod).Add(renderer.GetInstanceID());
        }
        staticLod.ExceptWith(fullLod);
        var rig = Player.RigManager;

        foreach (var renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
        {
            // Skips disabled, inactive, masked and layer-5 renderers, lower-LOD-only renderers,
            // player rig parts other than pull-cord pieces, and anything whose root name starts
            // with "Viewfinder.".
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                (mask & (1 << renderer.gameObject.layer)) == 0 || renderer.gameObject.layer == 5 ||
                staticLod.Contains(renderer.GetInstanceID()) ||
                (rig != null && renderer.transform.IsChildOf(rig.transform) && !IsBodyLog(renderer)) ||
                renderer.transform.root.name.StartsWith("Viewfinder.", StringComparison.Ordinal)) continue;
            var bounds = renderer.bounds;
            // Culls by testing the world bounding box against the frustum in photo space.
            if (!camera.IntersectsBox(MeshReader.ToNumerics(bounds.center), MeshReader.ToNumerics(bounds.extents), toPhoto)) continue;
            if (renderer.TryCast<MeshRenderer>() == null && renderer.TryCast<SkinnedMeshRenderer>() == null) continue;
            // The stored matrix maps mesh-local points straight into photo space.
            sources.Add(new Source(renderer, worldToPhoto * renderer.localToWorldMatrix));
        }
        // Sorts nearest first by squared distance from each bounds to the capture point, so the
        // 192-source cap and the triangle budget favour close objects.
        sources.Sort((a, b) => a.Renderer.bounds.SqrDistance(position).CompareTo(b.Renderer.bounds.SqrDistance(position)));

        var ghost = Photo.Ghost();
        photo!.Own(ghost);
        // Ground surfaces go through AddPart with no renderer, so they get no body, empty property
        // blocks and lightmap index -1.
        var ground = new GroundCapture(photo, worldToPhoto, depth, camera, (vertices, indices, material) =>
            AddPart(vertices, indices, [material], ghost, null));
        var terrain = ground.Terrain();
        Status = "Capturing terrain...";
        while (terrain.MoveNext()) yield return null;

        var capturedRenderers = new HashSet<int>();
        var capturedMeshes = new HashSet<int>();
        // Caches vertices keyed by mesh id and matrix so static-batched renderers reuse a read.
        // The cache is capped at 48 MiB at 56 bytes per vertex, so 100,000 vertices cost 5.6 MB.
        var shared = new Dictionary<(int, Matrix4x4), Vertex[]>();
        long sharedBytes = 0;
        var recorded = 0;
        // Handles at most 192 sources and stops early with Limited once the triangle budget or
        // 2,000,000 recorded triangles is reached.
        for (var index = 0; index < sources.Count && index < 192; index++)
        {
            if (photo.Triangles >= TriangleLimit - 4096 || recorded >= 2_000_000) { photo.Limited = true; break; }
            var source = sources[index];
            Mesh? mesh = null;
            Material[]? materials = null;
            Vertex[]? vertices = null;
            MeshReader? read = null;
            var submesh = 0;
            var gpuSubmesh = -1;
            try
            {
                var renderer = source.Renderer;
                if (renderer == null) continue;
                var skinned = renderer.TryCast<SkinnedMeshRenderer>();
                if (skinned != null)
                {
                    // Skinned renderers are baked into a temporary mesh held in bakedMesh so
                    // ReleaseReadback or Dispose can destroy it.
                    bakedMesh = new Mesh();
                    skinned.BakeMesh(bakedMesh);
                    mesh = bakedMesh;
                }
                else mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;
                materials = [.. renderer.sharedMaterials];
                submesh = renderer.TryCast<MeshRenderer>()?.subMeshStartIndex ?? 0;
                // For static batches this counts the submeshes the renderer covers: 3 materials,
                // 10 submeshes and a start index of 8 give min(3, 2) = 2. Otherwise it is -1.
                gpuSubmesh = renderer.isPartOfStaticBatch ? Math.Min(materials.Length, mesh.subMeshCount - submesh) : -1;
                var key = (mesh.GetInstanceID(), source.Matrix);
                shared.TryGetValue(key, out vertices);
                // The second argument is true only when no cached vertices exist. It is assigned
                // last, so a throw earlier in this block leaves pendingBuffers null and skips the
                // wait.
                pendingBuffers = new MeshBuffers(mesh!, vertices == null);
            }
            catch (Exception error) { Skip(error); }
            while (pendingBuffers != null)
            {
                var ready = false;
                try
                {
                    // Polls once per Step until the readback completes. A failure counts as
                    // skipped and ends the wait with read still null.
                    ready = pendingBuffers.Poll();
                    if (ready)
                    {
                        read = new MeshReader(mesh!, pendingBuffers, source.Matrix, submesh, gpuSubmesh, vertices);
                        if (pendingBuffers.UsedGpu) photo.GpuMeshes++;
                        var key = (mesh!.GetInstanceID(), source.Matrix);
                        if (source.Renderer.isPartOfStaticBatch && vertices == null &&
                            sharedBytes + read.Vertices.Length * 56L <= 48L * 1024 * 1024)
                        {
                            shared.Add(key, read.Vertices);
                            sharedBytes += read.Vertices.Length * 56L;
                        }
                    }
                }
                catch (Exception error) { Skip(error); ready = true; }
                if (ready) break;
                Status = $"Reading mesh {index + 1}/{Math.Min(sources.Count, 192)}...";
                yield return null;
            }
            // Runs for every source that reached this point, whether or not its read succeeded.
            ReleaseReadback();
            if (read == null || materials == null) continue;
            var clipped = new List<Vertex>();
            var indices = new List<int>[read.Indices.Length];
            for (var part = 0; part < read.Indices.Length; part++)
            {
                indices[part] = [];
                var triangles = read.Indices[part];
                // Reads three indices per triangle and passes Clip the remaining budget. recorded
                // counts input triangles and yields every 2048 of them.
                for (var i = 0; i < triangles.Length && recorded < 2_000_000 && photo.Triangles < TriangleLimit - 4096; i += 3)
                {
                    photo.Triangles += camera.Clip(read.Vertices[triangles[i]], read.Vertices[triangles[i + 1]],
                        read.Vertices[triangles[i + 2]], clipped, indices[part], TriangleLimit - 4096 - photo.Triangles);
                    if (++recorded % 2048 == 0)
                    {
                        Status = $"Capturing {index + 1}/{Math.Min(sources.Count, 192)}...";
                        yield return null;
                    }
                }
            }
            // The renderer may be destroyed during the yields. The captured renderer and mesh ids
            // let ground.Fallback account for what was already captured.
            if (clipped.Count > 0 && source.Renderer != null)
            {
                AddPart(clipped, indices, materials, ghost, source.Renderer);
                capturedRenderers.Add(source.Renderer.GetInstanceID());
                var filter = source.Renderer.GetComponent<MeshFilter>();
                if (filter?.sharedMesh != null) capturedMeshes.Add(filter.sharedMesh.GetInstanceID());
            }
            yield return null;
        }

        Status = "Checking ground...";
        var fallback = ground.Fallback(capturedRenderers, capturedMeshes);
        while (fallback.MoveNext()) yield return null;
        MelonLogger.Msg($"[Viewfinder] Ground: {ground.Terrains} terrains, {ground.Patches} collision patches.");
        // Also marks the photo as limited when sources exceeded 192 or the triangles reached the
        // full limit.
        if (sources.Count > 192 || photo.Triangles >= TriangleLimit || recorded >= 2_000_000) photo.Limited = true;

        // Rejects the capture only when the quality check fails and the ground pass found neither
        // terrain nor collision patches.
        if (!CaptureQuality.IsUsable(photo.Parts.Count, photo.Skipped) &&
            ground.Terrains == 0 && ground.Patches == 0)
            throw new InvalidOperationException(
                $"Capture rejected: {photo.Parts.Count} surfaces and {photo.Skipped} failed mesh reads. " +
                $"Graphics: {SystemInfo.graphicsDeviceType}.");
        Result = photo;
        // Moving photo into Result means Dispose releases it exactly once.
        photo = null;
    }

    /// <summary>
    /// Pull-cord device, handle and receiver pieces are kept even though they sit under the rig.
    /// </summary>
    private static bool IsBodyLog(Renderer renderer) =>
        renderer.GetComponentInParent<PullCordDevice>() != null ||
        renderer.GetComponentInParent<PullCordHandle>() != null ||
        renderer.GetComponentInParent<PullCordReceiver>() != null;

    private void Skip(Exception error)
    {
        photo!.Skipped++;
        // Every failure is counted, but only the first three are logged.
        if (photo.Skipped <= 3) MelonLogger.Warning("[Viewfinder] Skipped mesh: " + error.Message);
    }

    private void ReleaseReadback()
    {
        pendingBuffers?.Dispose();
        pendingBuffers = null;
        if (bakedMesh != null) UnityEngine.Object.Destroy(bakedMesh);
        bakedMesh = null;
    }

    private void AddPart(List<Vertex> vertices, List<int>[] indices, Material[] sourceMaterials, Material ghost, Renderer? source)
    {
        var body = source?.GetComponentInParent<Rigidbody>();
        var interactable = source?.GetComponentInParent<InteractableHost>();
        // A nonzero id marks a movable body: a non-kinematic rigidbody, or a kinematic one under a
        // non-static InteractableHost, and only when the renderer is not static-batched.
        var rigId = body != null && (!body.isKinematic || interactable != null && !interactable.IsStatic) &&
                    source != null && !source.isPartOfStaticBatch ? body.GetInstanceID() : 0;
        var center = Vector3.zero;
        PhysicMaterial? physics = null;
        if (rigId != 0)
        {
            // The first part of a body records its centre of mass in photo space, with mass
            // clamped to [0.01, 1000] and drag values kept non-negative. Later parts reuse that
            // snapshot.
            if (!photo!.Bodies.TryGetValue(rigId, out var snapshot))
            {
                snapshot = new Photo.Body(worldToPhoto.MultiplyPoint3x4(body!.worldCenterOfMass), Mathf.Clamp(body.mass, .01f, 1000f),
                    Mathf.Max(0, body.drag), Mathf.Max(0, body.angularDrag));
                photo.Bodies.Add(rigId, snapshot);
            }
            center = snapshot.Center;
            // Takes the material of the first non-trigger collider attached directly to the body.
            foreach (var collider in body!.GetComponentsInChildren<Collider>())
                if (!collider.isTrigger && collider.attachedRigidbody == body)
                {
                    physics = collider.sharedMaterial;
                    break;
                }
        }
        // 32-bit indices let a surface exceed 65,535 vertices.
        var mesh = new Mesh { name = "Viewfinder.Surface", indexFormat = IndexFormat.UInt32 };
        photo!.Own(mesh);
        var positions = new Vector3[vertices.Count];
        var normals = new Vector3[vertices.Count];
        var uv = new Vector2[vertices.Count];
        var lightingUv = new Vector2[vertices.Count];
        var colors = new Color[vertices.Count];
        for (var index = 0; index < vertices.Count; index++)
        {
            var vertex = vertices[index];
            // Offsetting by the body centre puts the mesh pivot at the centre of mass. For static
            // parts the offset is zero.
            positions[index] = new Vector3(vertex.Position.X, vertex.Position.Y, vertex.Position.Z) - center;
            normals[index] = new Vector3(vertex.Normal.X, vertex.Normal.Y, vertex.Normal.Z);
            uv[index] = new Vector2(vertex.UV.X, vertex.UV.Y);
            lightingUv[index] = new Vector2(vertex.LightUV.X, vertex.LightUV.Y);
            colors[index] = new Color(vertex.Color.X, vertex.Color.Y, vertex.Color.Z, vertex.Color.W);
        }
        mesh.vertices = positions;
        mesh.normals = normals;
        mesh.uv = uv;
        mesh.uv2 = lightingUv;
        mesh.colors = colors;
        mesh.subMeshCount = indices.Length;
        var meshMaterials = new Material[indices.Length];
        for (var index = 0; index < indices.Length; index++)
        {
            mesh.SetTriangles(indices[index].ToArray(), index, false);
            // Submeshes beyond the material count reuse the last material, so 3 submeshes with 2
            // materials use 0, 1, 1. With no materials, null is passed.
            meshMaterials[index] = Photo.Surface(sourceMaterials.Length == 0 ? null : sourceMaterials[Math.Min(index, sourceMaterials.Length - 1)]);
            photo.Own(meshMaterials[index]);
        }
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        // Copies the renderer-wide property block and one block per source material.
        var block = new MaterialPropertyBlock();
        source?.GetPropertyBlock(block);
        var materialBlocks = new MaterialPropertyBlock[sourceMaterials.Length];
        for (var index = 0; index < materialBlocks.Length; index++)
        {
            materialBlocks[index] = new MaterialPropertyBlock();
            source?.GetPropertyBlock(materialBlocks[index], index);
        }
        photo.Parts.Add(new Photo.Part(mesh, meshMaterials, ghost, block, materialBlocks,
            source?.lightmapIndex ?? -1, source?.lightmapScaleOffset ?? new Vector4(1, 1, 0, 0), rigId, physics));
    }

    public void Dispose()
    {
        // Stops the frame coroutine only while it is still running.
        if (imageRoutine != null) MelonCoroutines.Stop(imageRoutine);
        imageRoutine = null;
        exposure?.Dispose();
        exposure = null;
        ReleaseReadback();
        (routine as IDisposable)?.Dispose();
        // Releases both the in-progress photo and any result that was never taken.
        photo?.Release();
        photo = null;
        Result?.Release();
        Result = null;
    }

    /// <summary>
    /// Pairs a renderer with its mesh-to-photo matrix.
    /// </summary>
    private readonly record struct Source(Renderer Renderer, Matrix4x4 Matrix);
}
