/*
 * Renders a single photo from a hidden camera cloned from the scene camera and reads it back as a
 * texture. The constructor copies the source camera, overrides the settings that matter for an
 * offscreen shot, creates a 768x576 render target and enables the camera, which renders into the
 * target until Read disables it. Read copies the pixels into a Texture2D, rejects an all-black
 * result and saves a PNG. Dispose destroys the camera object and the target, after which Read
 * throws.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using MelonLoader.Utils;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Viewfinder;

// A copy of the scene camera that renders one photo into its own render texture.
internal sealed class ScreenPhoto : IDisposable
{
    private readonly GameObject root;
    private RenderTexture target;
    public Camera Camera { get; }

    public ScreenPhoto(Camera source, Vector3 position, Quaternion rotation)
    {
        root = new GameObject("Viewfinder.Camera");
        // The object stays inactive until setup finishes so the camera cannot render with partial
        // settings; on any failure the catch disposes what was built.
        root.SetActive(false);
        try
        {
            Camera = root.AddComponent<Camera>();
            if (source != null) Camera.CopyFrom(source);
            Camera.enabled = false;
            Camera.stereoTargetEye = StereoTargetEyeMask.None;
            Camera.orthographic = false;
            Camera.usePhysicalProperties = false;
            Camera.allowDynamicResolution = false;
            Camera.allowMSAA = false;
            Camera.allowHDR = false;
            // Field of view and aspect come from CaptureJob, the same values AlignThroughCard
            // passes on, so the picture and the later alignment share one projection.
            Camera.fieldOfView = CaptureJob.FieldOfView;
            Camera.aspect = CaptureJob.Aspect;
            Camera.rect = new Rect(0, 0, 1, 1);
            Camera.nearClipPlane = 0.05f;
            Camera.farClipPlane = source != null ? Mathf.Max(100f, source.farClipPlane) : 1000f;
            Camera.cullingMask = (source != null ? source.cullingMask : ~0) & ~(1 << 5); // Not UI
            // One below the source camera's depth, so it renders earlier in the frame.
            Camera.depth = source != null ? source.depth - 1f : -100f;
            // Depth-only or no clearing would leave stale content in the new texture, so these
            // fall back to a skybox clear.
            if (Camera.clearFlags == CameraClearFlags.Depth || Camera.clearFlags == CameraClearFlags.Nothing)
                Camera.clearFlags = CameraClearFlags.Skybox;
            Camera.transform.SetPositionAndRotation(position, rotation);
            // Resetting drops any custom matrices copied from the source, so the new transform and
            // field of view take effect.
            Camera.ResetWorldToCameraMatrix();
            Camera.ResetProjectionMatrix();
            Camera.ResetCullingMatrix();
            target = new RenderTexture(768, 576, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            { name = "Viewfinder.Exposure", antiAliasing = 1, useMipMap = false };
            if (!target.Create()) throw new InvalidOperationException("Could not create the photo render target.");
            Camera.targetTexture = target;
            var data = root.AddComponent<UniversalAdditionalCameraData>();
            data.renderType = CameraRenderType.Base;
            data.allowXRRendering = false;
            data.renderPostProcessing = false;
            data.renderShadows = true;
            var sourceData = source != null ? source.GetComponent<UniversalAdditionalCameraData>() : null;
            // Uses the source camera's URP renderer index so the photo goes through the same
            // renderer.
            if (sourceData != null) data.SetRenderer(sourceData.m_RendererIndex);
            var skybox = source != null ? source.GetComponent<Skybox>() : null;
            if (skybox != null && skybox.enabled && skybox.material != null)
                root.AddComponent<Skybox>().material = skybox.material;
            root.SetActive(true);
            Camera.enabled = true;
        }
        catch { Dispose(); throw; }
    }

    public Texture2D Read()
    {
        if (target == null) throw new ObjectDisposedException(nameof(ScreenPhoto));
        // Stopping the camera freezes the last rendered frame in the target before it is read.
        Camera.enabled = false;
        // The active render texture is saved and restored in finally, because ReadPixels reads
        // from whichever texture is active.
        var previous = RenderTexture.active;
        Texture2D image = null;
        try
        {
            RenderTexture.active = target;
            image = new Texture2D(target.width, target.height, TextureFormat.RGBA32, false)
            { name = "Viewfinder.Photo", filterMode = FilterMode.Bilinear };
            image.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0, false);
            var pixels = image.GetPixels32().ToArray();
            // Brightness is r+g+b in 0..765; low starts at the maximum and high at zero so the
            // first pixel sets both.
            int high = 0, low = 765;
            long sum = 0;
            for (int pixel = 0; pixel < pixels.Length; pixel++)
            {
                pixels[pixel].a = 255;
                int brightness = pixels[pixel].r + pixels[pixel].g + pixels[pixel].b;
                high = Math.Max(high, brightness);
                low = Math.Min(low, brightness);
                sum += brightness;
            }
            // Alpha is not meaningful image content.
            image.SetPixels32(pixels);
            MelonLogger.Msg($"[Viewfinder] Photo image: scene camera, {target.width}x{target.height}, " +
                            $"brightness {low}-{high}, average {sum / pixels.Length}, graphics {SystemInfo.graphicsDeviceType}.");
            // A maximum of 3 means every pixel is at most (1,1,1), which counts as a failed
            // render; the catch then destroys the texture.
            if (high <= 3)
                throw new InvalidOperationException("The photo camera returned a black image.");
            try
            {
                // Saving LastPhoto.png is best effort: a failure is only logged and the photo is
                // still returned.
                string directory = Path.Combine(MelonEnvironment.UserDataDirectory, "Viewfinder");
                Directory.CreateDirectory(directory);
                File.WriteAllBytes(Path.Combine(directory, "LastPhoto.png"), ImageConversion.EncodeToPNG(image).ToArray());
            }
            catch (Exception exception) { MelonLogger.Warning("[Viewfinder] Photo save failed: " + exception.Message); }
            image.Apply(false, true); // Upload once and drop the CPU copy.
            return image;
        }
        catch { if (image != null) UnityEngine.Object.Destroy(image); throw; }
        finally
        {
            RenderTexture.active = previous;
        }
    }

    public void Dispose()
    {
        if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
        if (target != null)
        {
            target.Release();
            UnityEngine.Object.Destroy(target);
            // Clearing target makes later Read calls throw ObjectDisposedException.
            target = null;
        }
    }
}
