/*
 * Converts between PNG bytes and textures. Load decodes saved bytes into a new RGBA32 texture.
 * ToPng blits any texture into a temporary render texture and reads that back for encoding.
 */
using UnityEngine;

namespace Viewfinder;

// Photo textures are uploaded and unreadable, so saving copies them through a render texture.
internal static class TextureCopy
{
    private const int MaxSide = 2048;

    public static Texture2D Load(byte[] png)
    {
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Viewfinder.Saved", filterMode = FilterMode.Bilinear };
        // LoadImage resizes the 2x2 placeholder to the image, and true marks it no longer
        // readable. On failure the texture is destroyed before throwing.
        if (ImageConversion.LoadImage(texture, png, true)) return texture;
        UnityEngine.Object.Destroy(texture);
        throw new InvalidDataException("Saved image could not be decoded.");
    }

    public static byte[] ToPng(Texture texture)
    {
        // Caps the longer side at MaxSide and keeps the aspect. For example, 4096x1024 gives
        // shrink 0.5 and 2048x512, while 1000x500 keeps shrink 1.
        float shrink = Mathf.Min(1f, (float)MaxSide / Mathf.Max(texture.width, texture.height));
        int width = Mathf.Max(1, Mathf.RoundToInt(texture.width * shrink)), height = Mathf.Max(1, Mathf.RoundToInt(texture.height * shrink));
        var target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
        var previous = RenderTexture.active;
        Texture2D copy = null;
        try
        {
            Graphics.Blit(texture, target);
            RenderTexture.active = target;
            copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            return ImageConversion.EncodeToPNG(copy).ToArray();
        }
        finally
        {
            // Runs even if ReadPixels or encoding throws, so the active target is restored and the
            // temporary is released.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            if (copy != null) UnityEngine.Object.Destroy(copy);
        }
    }
}
