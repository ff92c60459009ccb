// Stand-in for UnityEngine's UI, audio, keyboard (InputSystem) and XR input: data holders that the host sets and clears each frame.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    public sealed class Font : Object { }
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
    }
    public sealed class CanvasRenderer : Component { }

    public sealed class AudioClip : Object
    {
        private float[] samples;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples + data.Length > samples.Length) return false;
            data.CopyTo(samples, offsetSamples);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1;
        public bool ignoreListenerPause { get; set; }
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying only shows whether a clip was set, and it stays true afterwards. In Unity it
        /// turns false once the clip has finished.
        /// </summary>
        public void Play() => isPlaying = clip != null;
    }
}

namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Behaviour
    {
        public RectTransform rectTransform => (RectTransform)transform;
        public Material material { get; set; }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public bool maskable { get; set; } = true;
    }

    public sealed class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public sealed class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        /// <summary>
        /// Each read builds a new Material here, while Unity returns one shared default UI
        /// material.
        /// </summary>
        public Material defaultMaterial => new(Shader.Find("UI/Default"));
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        public bool wasPressedThisFrame { get; set; }
    }

    public sealed class Keyboard
    {
        /// <summary>
        /// Always an instance here, while Unity's Keyboard.current is null when no keyboard is
        /// connected.
        /// </summary>
        public static Keyboard current { get; } = new();
        public readonly KeyControl f7Key = new(), escapeKey = new(), backspaceKey = new(), rKey = new(), spaceKey = new();
        internal void Clear()
        {
            foreach (var key in new[] { f7Key, escapeKey, backspaceKey, rKey, spaceKey }) key.wasPressedThisFrame = false;
        }
    }
}

namespace UnityEngine.XR
{
    public enum XRNode { LeftHand = 4, RightHand = 5 }

    public readonly record struct InputFeatureUsage<T>(string name);

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> primary2DAxisClick = new("Primary2DAxisClick");
    }

    // No XR device is connected here: the controllers' input comes through Marrow's BaseController.
    public readonly struct InputDevice
    {
        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value)
        {
            value = false;
            return false;
        }
    }

    public static class InputDevices
    {
        public static InputDevice GetDeviceAtXRNode(XRNode node) => default;
    }
}
