/*
 * Loads a shader bundle embedded in the assembly on first use, caches it and two shaders from it
 * in static fields, and hands out new materials built on them. NewSurface needs the bundle, so it
 * goes through NewMaterial first when nothing is cached. Dispose clears all three caches, so the
 * next call reloads everything.
 */
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Viewfinder;

internal static class DisplayAssets
{
    private static AssetBundle? bundle;
    private static Shader? shader, surface;

    public static Material NewMaterial()
    {
        if (shader == null)
        {
            if (bundle == null)
            {
                using Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Viewfinder.Visuals")
                    ?? throw new InvalidOperationException("Photo shader resource is missing.");
                using MemoryStream copy = new();
                // LoadFromMemory takes a byte array, so the whole resource stream is copied into
                // memory first.
                input.CopyTo(copy);
                bundle = AssetBundle.LoadFromMemory(copy.ToArray());
                if (bundle == null) throw new InvalidOperationException("Photo shader bundle could not be loaded.");
            }

            shader = bundle.LoadAsset("Assets/Photo.shader", Il2CppInterop.Runtime.Il2CppType.Of<Shader>())?.TryCast<Shader>();
            if (shader == null || !shader.isSupported)
                throw new InvalidOperationException("Photo shader is unsupported on this graphics device.");
            // This flag keeps unused-asset cleanup from unloading the cached shader while no
            // material is using it.
            shader.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        return new Material(shader) { name = "Viewfinder.PhotoDisplay" };
    }

    public static Material NewSurface()
    {
        // A throwaway material is created and destroyed only to trigger the bundle load, because
        // the next lines dereference the bundle.
        if (shader == null) UnityEngine.Object.Destroy(NewMaterial());
        if (surface == null)
        {
            surface = bundle!.LoadAsset("Assets/Surface.shader", Il2CppInterop.Runtime.Il2CppType.Of<Shader>())?.TryCast<Shader>();
            if (surface == null || !surface.isSupported) throw new InvalidOperationException("Saved surface shader is unavailable.");
            surface.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        Material result = new(surface) { name = "Viewfinder.Surface" };
        // The material is destroyed before throwing, so a rejected material is not left behind.
        if (result.FindPass("DepthOnly") < 0 || result.FindPass("DepthNormals") < 0)
        {
            UnityEngine.Object.Destroy(result);
            throw new InvalidOperationException("Photo surface depth passes are missing.");
        }

        return result;
    }

    /// <summary>Releases the native shader bundle.</summary>
    public static void Dispose()
    {
        if (bundle != null) bundle.Unload(false);
        bundle = null;
        shader = null;
        surface = null;
    }
}
