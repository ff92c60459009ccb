/*
 * Saves captured photos as .vfphoto files in the user data folder and rebuilds them later. Save
 * and Load are coroutines: work that touches Unity meshes, materials and textures runs on the
 * calling thread, with a frame yielded between parts. Archive writing and reading run as a
 * background task that the coroutine polls each frame. List reads only names, newest first, a page
 * at a time. Load passes the rebuilt Photo to the callback, which then owns it; if loading fails
 * or is stopped first, the partly built photo is released.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using MelonLoader.Utils;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Viewfinder;

/// <summary>
/// Owns the photo directory. Loads rebuild a Photo on the Unity thread.
/// </summary>
internal static class PhotoStore
{
    public static string DirectoryPath =>
        Path.Combine(MelonEnvironment.UserDataDirectory, "Viewfinder", "Photos");

    /// <summary>
    /// Pairs a file path with the name stored inside it. List and Save create these; Delete and
    /// Load take them.
    /// </summary>
    internal sealed record Entry(string Path, string Name);

    /// <summary>Reads just the name field of each file, skipping unreadable ones.</summary>
    public static List<Entry> List(int offset = 0, int count = 20)
    {
        // Creating the folder first keeps enumeration from throwing when the folder does not exist
        // yet.
        Directory.CreateDirectory(DirectoryPath);
        var entries = new List<Entry>();
        // Files are sorted newest first. TakeWhile is checked before each file, so enumeration
        // stops as soon as count entries have been collected.
        foreach (var path in Directory
            .EnumerateFiles(DirectoryPath, "*.vfphoto")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .TakeWhile(_ => entries.Count < count))
        {
            // ReadName throws before the decrement, so unreadable files do not use up the offset.
            // Example: offset 20, count 20 returns readable files 21 to 40.
            try { var name = PhotoArchive.ReadName(path); if (offset-- <= 0) entries.Add(new Entry(path, name)); }
            catch (Exception ex) { MelonLogger.Warning("[Viewfinder] Saved photo skipped: " + ex.Message); }
        }
        return entries;
    }

    public static void Delete(Entry entry) => File.Delete(entry.Path);

    public static IEnumerator Save(Photo photo, string name, Action<Entry> completed)
    {
        // Everything is copied into plain PhotoData here because the archive write later runs on a
        // pool thread, where Unity objects must not be touched.
        var data = new PhotoData
        {
            Name = name,
            Tilt = new System.Numerics.Quaternion(photo.Tilt.x, photo.Tilt.y, photo.Tilt.z, photo.Tilt.w),
            Anchor = photo.Anchor,
            Image = TextureCopy.ToPng(photo.Image),
        };
        foreach (var body in photo.Bodies)
            data.Bodies.Add(body.Key, new PhotoData.Body(body.Value.Center.ToNumerics(), body.Value.Mass, body.Value.Drag, body.Value.AngularDrag));
        var textures = new Dictionary<Texture, int>();
        foreach (var part in photo.Parts)
        {
            var mesh = part.Mesh;
            // The loop below indexes every attribute by position index, so each attribute array
            // needs one entry per vertex.
            var positions = mesh.vertices.ToArray();
            var normals = mesh.normals.ToArray();
            var uv = mesh.uv.ToArray();
            var uv2 = mesh.uv2.ToArray();
            var colors = mesh.colors.ToArray();
            var vertices = new Vertex[positions.Length];
            for (int i = 0; i < vertices.Length; i++)
                vertices[i] = new Vertex(positions[i].ToNumerics(), normals[i].ToNumerics(), new(uv[i].x, uv[i].y),
                    new(colors[i].r, colors[i].g, colors[i].b, colors[i].a), new(uv2[i].x, uv2[i].y));
            // There is one index array per submesh, in the same order as part.Materials, so
            // surface i goes with submesh i.
            var indices = new int[mesh.subMeshCount][];
            for (int i = 0; i < indices.Length; i++) indices[i] = mesh.GetTriangles(i).ToArray();
            // The textures map is shared across all parts, so a texture used by several materials
            // is encoded only once.
            var surfaces = part.Materials.Select(material => Surface(material, data, textures)).ToArray();
            data.Parts.Add(new PhotoData.Part(vertices, indices, surfaces, part.BodyId));
            yield return null;
        }

        Directory.CreateDirectory(DirectoryPath);
        // The name is a UTC timestamp to the second plus a GUID as 32 hex digits, so two saves in
        // the same second still get different names.
        var path = Path.Combine(DirectoryPath, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.vfphoto");
        using (var cancel = new CancellationTokenSource())
        {
            var work = Task.Run(() => PhotoArchive.Write(path, data, cancel.Token));
            try
            {
                while (!work.IsCompleted) yield return null;
                // GetResult rethrows the write's exception unwrapped, so a failed write ends the
                // coroutine before completed is called.
                work.GetAwaiter().GetResult();
            }
            finally
            {
                // This also runs when the coroutine is stopped early, and it signals the
                // still-running write to stop.
                cancel.Cancel();
                // Reading the exception marks a faulted task as observed, so an abandoned write's
                // error is not reported as unobserved.
                work.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            }
        }
        completed(new Entry(path, name));
    }

    // Each texture is stored once; projected surfaces take the photo itself.
    private static PhotoData.Surface Surface(Material material, PhotoData data, Dictionary<Texture, int> textures)
    {
        // The projected flag counts as on when above 0.5. Projected surfaces store no texture,
        // because Load puts the photo image there instead.
        bool projected = material.HasProperty("_Projected") && material.GetFloat("_Projected") > 0.5f;
        var texture = material.mainTexture;
        int index = -1;
        // A texture seen before reuses its slot. A new one is appended, so the first distinct
        // texture gets 0 and the next gets 1. Projected or untextured surfaces keep -1.
        if (!projected && texture != null && !textures.TryGetValue(texture, out index))
        {
            index = data.Textures.Count;
            data.Textures.Add(TextureCopy.ToPng(texture));
            textures.Add(texture, index);
        }
        var color = material.HasProperty("_Color") ? material.GetColor("_Color")
            : material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor") : Color.white;
        // Tiling is packed as (scale.x, scale.y, offset.x, offset.y), and Load unpacks it in that
        // order.
        Vector2 scale = material.mainTextureScale, offset = material.mainTextureOffset;
        var photoOffset = material.GetVector("_PhotoOffset");
        return new PhotoData.Surface(index, new(color.r, color.g, color.b, color.a), new(scale.x, scale.y, offset.x, offset.y),
            projected, new(photoOffset.x, photoOffset.y, photoOffset.z), texture != null ? (int)texture.wrapMode : 0);
    }

    /// <summary>
    /// Reads the file and removes duplicate ground triangles on a background thread, then
    /// recreates Unity textures, meshes, bodies and surface materials on Unity.
    /// </summary>
    public static IEnumerator Load(Entry entry, Action<Photo?> completed)
    {
        using (var cancel = new CancellationTokenSource())
        {
            // The task writes this value; it is read only after the task has completed.
            int removed = 0;
            var work = Task.Run(() =>
            {
                var data = PhotoArchive.Read(entry.Path, cancel.Token);
                removed = PhotoSurfaces.RemoveDuplicates(data);
                return data;
            });
            // Holds the photo until the callback receives it, so the finally block can release a
            // partial result.
            Photo? result = null;
            try
            {
                while (!work.IsCompleted) yield return null;
                var data = work.GetAwaiter().GetResult();
                if (removed != 0) MelonLogger.Msg($"[Viewfinder] Removed {removed} overlapping ground triangles.");
                result = new Photo(TextureCopy.Load(data.Image),
                    new Quaternion(data.Tilt.X, data.Tilt.Y, data.Tilt.Z, data.Tilt.W), data.Anchor);
                // List positions match the stored texture indices that surfaces refer to.
                var textures = new List<Texture2D>();
                foreach (var png in data.Textures)
                {
                    var texture = TextureCopy.Load(png);
                    result.Own(texture);
                    textures.Add(texture);
                    yield return null;
                }
                foreach (var body in data.Bodies)
                    result.Bodies.Add(body.Key, new Photo.Body(
                        new Vector3(body.Value.Center.X, body.Value.Center.Y, body.Value.Center.Z),
                        body.Value.Mass, body.Value.Drag, body.Value.AngularDrag));
                // A single ghost object is created and shared by every part.
                var ghost = Photo.Ghost();
                result.Own(ghost);
                foreach (var saved in data.Parts)
                {
                    // 32-bit indices lift the 65,535-vertex limit of 16-bit meshes.
                    var mesh = new Mesh { name = "Viewfinder.SavedSurface", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                    result.Own(mesh);
                    mesh.vertices = saved.Vertices.Select(v => new Vector3(v.Position.X, v.Position.Y, v.Position.Z)).ToArray();
                    mesh.normals = saved.Vertices.Select(v => new Vector3(v.Normal.X, v.Normal.Y, v.Normal.Z)).ToArray();
                    mesh.uv = saved.Vertices.Select(v => new Vector2(v.UV.X, v.UV.Y)).ToArray();
                    mesh.uv2 = saved.Vertices.Select(v => new Vector2(v.LightUV.X, v.LightUV.Y)).ToArray();
                    mesh.colors = saved.Vertices.Select(v => new Color(v.Color.X, v.Color.Y, v.Color.Z, v.Color.W)).ToArray();
                    // The submesh count must be set before any SetTriangles call for those
                    // submeshes.
                    mesh.subMeshCount = saved.Indices.Length;
                    for (int i = 0; i < saved.Indices.Length; i++)
                    {
                        // Bounds are skipped for each submesh here and computed once after the
                        // loop.
                        mesh.SetTriangles(saved.Indices[i], i, false);
                        // Each triangle uses three indices, so 300 indices count as 100 triangles.
                        result.Triangles += saved.Indices[i].Length / 3;
                    }
                    mesh.RecalculateBounds();

                    var materials = new Material[saved.Materials.Length];
                    for (int i = 0; i < materials.Length; i++)
                    {
                        var surface = saved.Materials[i];
                        var material = DisplayAssets.NewSurface();
                        result.Own(material);
                        materials[i] = material;
                        // The texture is the photo image for projected surfaces, white when the
                        // index is -1, and otherwise the decoded texture.
                        material.mainTexture = surface.Projected ? result.Image
                            : surface.Texture < 0 ? Texture2D.whiteTexture
                            : textures[surface.Texture];
                        if (!surface.Projected && surface.Texture >= 0)
                            textures[surface.Texture].wrapMode = (TextureWrapMode)surface.Wrap;
                        material.SetColor("_Color", new Color(surface.Color.X, surface.Color.Y, surface.Color.Z, surface.Color.W));
                        material.mainTextureScale = new Vector2(surface.Tiling.X, surface.Tiling.Y);
                        material.mainTextureOffset = new Vector2(surface.Tiling.Z, surface.Tiling.W);
                        material.SetFloat("_Projected", surface.Projected ? 1f : 0f);
                        material.SetVector("_PhotoOffset", new Vector4(surface.Offset.X, surface.Offset.Y, surface.Offset.Z, 0));
                    }
                    result.Parts.Add(new Photo.Part(mesh, materials, ghost,
                        new MaterialPropertyBlock(), Array.Empty<MaterialPropertyBlock>(), -1, new Vector4(1, 1, 0, 0),
                        saved.BodyId, null));
                    yield return null;
                }
                // This count is used only for the log: materials with alpha below 0.2.
                int clear = data.Parts.Sum(part => part.Materials.Count(material => material.Color.W < 0.2f));
                MelonLogger.Msg($"[Viewfinder] Saved scene: {result.Parts.Count} surfaces, " +
                                $"{result.Bodies.Count} props, {result.Triangles} triangles, {clear} low-alpha materials.");
                completed(result);
                // Once the callback owns the photo, clearing the reference stops the finally block
                // from releasing it.
                result = null;
            }
            finally
            {
                cancel.Cancel();
                work.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                result?.Release();
            }
        }
    }
}
