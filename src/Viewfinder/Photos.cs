/*
 * Holds a captured image with its parts and bodies under a reference count, destroying owned
 * assets when the last reference is released; static helpers build its materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Viewfinder;
internal sealed class Photo {
    public readonly List<Part> Parts = new();
    public readonly Dictionary<int, Body> Bodies = new();
    private readonly List<UnityEngine.Object> assets = new();
    /// <summary>
    /// Starts at 1, so the creator holds the first reference and each Retain needs a matching
    /// Release.
    /// </summary>
    private int references = 1;
    public Photo(Texture image, Quaternion tilt, float anchor) {
        (Image, Tilt, Anchor) = (image, tilt, anchor);
        assets.Add(image);
    }
    public Texture Image { get; }
    public Quaternion Tilt { get; }
    public float Anchor { get; }
    public int Triangles { get; set; }
    public int Skipped { get; set; }
    public int GpuMeshes { get; set; }
    public bool Limited { get; set; }

    public void Retain() => references++;
    public void Release() {
        // Only the call that brings the count to exactly zero cleans up; further calls go negative
        // and return.
        if (--references != 0) return;
        foreach (var asset in assets) if (asset != null) UnityEngine.Object.Destroy(asset);
        assets.Clear(); Parts.Clear(); Bodies.Clear();
    }

    /// <summary>
    /// Owned assets are destroyed together with the image on final release.
    /// </summary>
    public void Own(UnityEngine.Object asset) => assets.Add(asset);
    public static Material Surface(Material source) {
        // The caller receives a copy, not the source material itself.
        if (source != null) return new Material(source);
        // Shaders are tried in this order, and the first one found is used.
        var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Texture") ?? Shader.Find("Sprites/Default");
        if (shader == null) throw new InvalidOperationException("No photo surface shader is available.");
        var material = new Material(shader);
        // If configuring fails, the new material is destroyed before the exception is rethrown.
        try {
            material.renderQueue = 3005;
            Set(material, "_Cull", 0f); Set(material, "_ZWrite", 1f);
            Set(material, "_Surface", 0f);
            return material;
        } catch { UnityEngine.Object.Destroy(material); throw; }
    }

    public static Material Ghost() {
        var material = Surface(null);
        Tint(material, new Color(0.15f, 0.85f, 1f, 0.3f));
        // The higher queue than the plain surface makes ghosts draw after photo surfaces.
        material.renderQueue = 3010; Set(material, "_Surface", 1f);
        Set(material, "_SrcBlend", 5f); Set(material, "_DstBlend", 10f); Set(material, "_ZWrite", 0f);
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        return material;
    }

    public static void Tint(Material material, Color color) {
        // Sets whichever of the two color properties the shader exposes.
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
    }

    private static void Set(Material material, string property, float value) {
        // Skips properties the shader lacks, so the fallback shaders still work.
        if (material.HasProperty(property)) material.SetFloat(property, value);
    }

    internal sealed record Part(Mesh Mesh, Material[] Materials, Material Ghost, MaterialPropertyBlock Properties,
        MaterialPropertyBlock[] Slots, int LightmapIndex, Vector4 LightmapScaleOffset, int BodyId, PhysicMaterial ContactMaterial);
    internal sealed record Body(Vector3 Center, float Mass, float Drag, float AngularDrag);
}
