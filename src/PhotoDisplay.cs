/*
 * Builds two world-space canvases. The card is a paper border made of quads, with a dark inset, a
 * picture quad that shows the photo texture, a placeholder, a stamp and a status label. The frame
 * has corner marks, thirds lines, a focus cross, labels and a flash overlay. Each created material
 * and root object is recorded so Dispose can destroy it. BeginCapture, Expose, SetPhoto and
 * TestImage change the shown texture through SetImage. RevealScene and ShowImage switch the
 * picture off and on. Update runs each frame: it animates the develop, settle and flash effects
 * from exposedAt and flashAt, places the card near the hand or head, and keeps the frame 65 cm
 * ahead of the head.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Viewfinder;

internal sealed class PhotoDisplay : IDisposable
{
    /// <summary>
    /// Objects and materials recorded here are destroyed by Dispose; everything else is parented
    /// under a recorded root.
    /// </summary>
    private readonly List<GameObject> roots = new();
    private readonly List<Material> materials = new();
    private readonly GameObject root;
    private readonly GameObject frame;
    private readonly GameObject guides;
    private readonly GameObject placeholder;
    private readonly RawImage image;
    private readonly MeshRenderer picture;
    private readonly MeshRenderer inset;
    private readonly Mesh pictureMesh;
    private readonly Text text;
    private readonly Text stamp;
    private readonly Material pictureMaterial;
    private readonly Material flashMaterial;
    private readonly Font font;
    private AudioSource sound;
    private AudioClip shutter;
    private Material textMaterial;
    private bool ready;
    private bool disposed;
    private bool revealed;
    private float exposedAt = float.NegativeInfinity;
    private float flashAt = float.NegativeInfinity;
    private Texture2D testImage;

    public Transform Card => root.transform;
    // The printed-image sub-panel world transform.
    public Transform PicturePlane => picture.transform;

    public PhotoDisplay()
    {
        try
        {
            // Unit quad centred on the origin; the picture and every panel reuse it, each scaled
            // to its size in canvas units.
            pictureMesh = new Mesh { name = "Viewfinder.Picture" };
            pictureMesh.vertices = new Vector3[]
            {
                new(-.5f, -.5f, 0), new(.5f, -.5f, 0), new(.5f, .5f, 0), new(-.5f, .5f, 0),
            };
            pictureMesh.uv = new Vector2[] { new(0, 0), new(1, 0), new(1, 1), new(0, 1) };
            pictureMesh.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
            pictureMesh.RecalculateBounds();
            font = Resources.GetBuiltinResource<Font>("Arial.ttf");

            // Card is 0.35 × 0.32 m: a 320 × 240 window sits on a paper-white card,
            // with three stripes.
            const float width = 350f;
            const float height = 320f;
            root = Canvas("Viewfinder.Display", new Vector2(width, height), 100);
            // At 0.001 scale one canvas unit is 1 mm, so the 350 × 320 canvas is 0.35 × 0.32 m.
            root.transform.localScale = Vector3.one * 0.001f;

            var paper = Material(new Color(0.96f, 0.945f, 0.89f));
            // The border spans x −175..175 and y −185..135, which puts the paper 25 mm lower than
            // the 320 × 240 window at the centre (x ±160, y ±120).
            Panel("PaperLeft", new Vector2(15, 320), new Vector2(-167.5f, -25), paper, 1);
            Panel("PaperRight", new Vector2(15, 320), new Vector2(167.5f, -25), paper, 1);
            Panel("PaperTop", new Vector2(320, 15), new Vector2(0, 127.5f), paper, 1);
            Panel("PaperBottom", new Vector2(320, 65), new Vector2(0, -152.5f), paper, 1);
            // At 324 × 244 the inset leaves a 2 mm dark rim around the 320 × 240 picture.
            inset = Panel("Inset", new Vector2(324, 244), Vector2.zero,
                Material(new Color(0.08f, 0.09f, 0.10f)), 2);
            pictureMaterial = Material(Color.white);
            image = Image(root.transform, "Photo", new Vector2(320, 240), Vector2.zero,
                Material(new Color(0.10f, 0.12f, 0.14f)));
            image.enabled = false;
            var pictureObject = new GameObject("Picture");
            pictureObject.layer = 0;
            pictureObject.transform.SetParent(root.transform, false);
            // The −z offset puts the picture half a unit nearer the viewer than the panels at z 0,
            // because the card's forward axis points away from the head.
            pictureObject.transform.localPosition = new Vector3(0, 0, -0.5f);
            pictureObject.transform.localScale = new Vector3(320f, 240f, 1f);
            pictureObject.AddComponent<MeshFilter>().sharedMesh = pictureMesh;
            picture = pictureObject.AddComponent<MeshRenderer>();
            // Queue 4105 draws the picture after the panels (4081–4083) and the text (4100), and
            // before the flash (4110).
            pictureMaterial.renderQueue = 4105;
            picture.sharedMaterial = pictureMaterial;
            picture.sortingOrder = 100;
            picture.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            picture.receiveShadows = false;
            placeholder = Label(root.transform, "Empty", "FRAME A SHOT", new Vector2(300, 36),
                Vector2.zero, 18, new Color(0.78f, 0.78f, 0.74f)).gameObject;
            var stripeColors = new[]
            {
                new Color(0.85f, 0.31f, 0.24f), new Color(0.94f, 0.68f, 0.24f), new Color(0.23f, 0.62f, 0.66f),
            };
            // Stripe centres are x = −143, −131 and −119; each stripe is 10 wide, so 2 mm gaps
            // separate them.
            for (int i = 0; i < stripeColors.Length; i++)
                Panel("Stripe", new Vector2(10, 21), new Vector2(-143 + 12 * i, -152),
                    Material(stripeColors[i]), 3);
            stamp = Label(root.transform, "Stamp", "VIEWFINDER", new Vector2(245, 30),
                new Vector2(32, -151), 18, new Color(0.18f, 0.19f, 0.19f));
            // y −245 places the status line below the card's bottom edge at −185.
            text = Label(root.transform, "Status", "", new Vector2(600, 100), new Vector2(0, -245),
                21, Color.white);

            // 65 cm viewfinder: a faint 4:3 optical window shows what the still will
            // frame. At this distance 1 px = 1 mm.
            const float distance = 650f;
            // tan(30°) × 650 × 2 ≈ 750.6 mm, so the frame height covers a 60° vertical view at 65
            // cm.
            float viewHeight = Mathf.Tan(30f * Mathf.Deg2Rad) * distance * 2f;
            float viewWidth = viewHeight * CaptureJob.Aspect;
            frame = Canvas("Viewfinder.Frame", new Vector2(viewWidth, viewHeight), 110);
            frame.transform.localScale = Vector3.one * 0.001f;
            guides = Node(frame.transform, "Guides");
            var line = Material(new Color(0.97f, 0.91f, 0.74f, 0.92f));
            var dim = Material(new Color(0.97f, 0.91f, 0.74f, 0.16f));
            for (int y = -1; y <= 1; y += 2)
                for (int x = -1; x <= 1; x += 2)
                {
                    // Each corner is two 65-unit bars. Centring them 32.5 in from the edge makes
                    // their outer ends meet at the frame corner.
                    Image(guides.transform, "Corner", new Vector2(65, 3),
                        new Vector2(x * (viewWidth / 2 - 32.5f), y * viewHeight / 2), line);
                    Image(guides.transform, "Corner", new Vector2(3, 65),
                        new Vector2(x * viewWidth / 2, y * (viewHeight / 2 - 32.5f)), line);
                }
            for (int y = -1; y <= 1; y += 2)
            {
                // Lines at ±1/6 of the size divide the frame into thirds.
                Image(guides.transform, "Grid", new Vector2(viewWidth, 1f),
                    new Vector2(0, y * viewHeight / 6f), dim);
                Image(guides.transform, "Grid", new Vector2(1f, viewHeight),
                    new Vector2(y * viewWidth / 6f, 0), dim);
            }
            Image(guides.transform, "Focus", new Vector2(16, 1.5f), Vector2.zero, line);
            Image(guides.transform, "Focus", new Vector2(1.5f, 16), Vector2.zero, line);
            Label(guides.transform, "Title", "VIEWFINDER", new Vector2(240, 32),
                new Vector2(-viewWidth / 2 + 120, viewHeight / 2 + 28), 18, new Color(0.97f, 0.91f, 0.74f));
            Label(guides.transform, "Hint", "RIGHT TRIGGER  /  CAPTURE", new Vector2(400, 32),
                new Vector2(0, -viewHeight / 2 - 30), 16, new Color(0.97f, 0.91f, 0.74f));

            flashMaterial = Material(new Color(1, 1, 1, 0));
            flashMaterial.renderQueue = 4110;
            Image(frame.transform, "Flash", new Vector2(viewWidth, viewHeight),
                Vector2.zero, flashMaterial);

            // Starts in the empty state and hidden; CreateSound comes last because its failure is
            // only logged.
            SetPhoto(null);
            Hide();
            CreateSound();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private GameObject Canvas(string name, Vector2 size, int order)
    {
        // Each canvas root is recorded for Dispose; its children are destroyed along with it.
        var canvas = Node(null, name);
        roots.Add(canvas);
        var c = canvas.AddComponent<Canvas>();
        c.renderMode = RenderMode.WorldSpace;
        c.worldCamera = Camera.main;
        c.overrideSorting = true;
        c.sortingOrder = order;
        canvas.GetComponent<RectTransform>().sizeDelta = size;
        return canvas;
    }

    private static GameObject Node(Transform parent, string name)
    {
        var gameObject = new GameObject(name, new Il2CppSystem.Type[]
        {
            Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>(),
            Il2CppInterop.Runtime.Il2CppType.Of<CanvasRenderer>(),
        });
        // Layer 5 is Unity's built-in UI layer; the mesh quads below use layer 0.
        gameObject.layer = 5;
        if (parent != null)
            gameObject.transform.SetParent(parent, false);
        return gameObject;
    }

    // Single sticker quad.
    private MeshRenderer Panel(string name, Vector2 size, Vector2 position, Material material, int order)
    {
        var panel = new GameObject(name) { layer = 0 };
        panel.transform.SetParent(root.transform, false);
        panel.transform.localPosition = new Vector3(position.x, position.y, 0);
        panel.transform.localScale = new Vector3(size.x, size.y, 1);
        panel.AddComponent<MeshFilter>().sharedMesh = pictureMesh;
        var renderer = panel.AddComponent<MeshRenderer>();
        // Sets the queue on the material itself, so panels sharing one material (the four paper
        // strips) share the queue.
        material.renderQueue = 4080 + order;
        renderer.sharedMaterial = material;
        renderer.sortingOrder = 99;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    private Material Material(Color color)
    {
        // Every material made here is recorded so Dispose destroys it.
        var material = DisplayAssets.NewMaterial();
        materials.Add(material);
        material.SetColor("_Color", color);
        return material;
    }

    private static RawImage Image(Transform parent, string name, Vector2 size, Vector2 position, Material material)
    {
        var raw = Node(parent, name).AddComponent<RawImage>();
        raw.rectTransform.sizeDelta = size;
        raw.rectTransform.anchoredPosition = position;
        raw.texture = Texture2D.whiteTexture;
        raw.material = material;
        raw.color = Color.white;
        raw.raycastTarget = false;
        raw.maskable = false;
        return raw;
    }

    private Text Label(Transform parent, string name, string value, Vector2 size, Vector2 position,
        int fontSize, Color color)
    {
        var text = Node(parent, name).AddComponent<Text>();
        text.rectTransform.sizeDelta = size;
        text.rectTransform.anchoredPosition = position;
        text.text = value;
        text.font = font;
        // One text material is made from the first label's default and shared by all labels, at
        // queue 4100.
        if (textMaterial == null)
        {
            textMaterial = new Material(text.defaultMaterial) { renderQueue = 4100 };
            materials.Add(textMaterial);
        }
        // Arial is dynamic; assigning a glyph atlas to the shared UI/Default
        // material at runtime is not a safe renderer-wide mutation.
        text.material = textMaterial;
        text.fontSize = fontSize;
        text.alignment = TextAnchor.MiddleCenter;
        text.color = color;
        text.raycastTarget = false;
        text.maskable = false;
        return text;
    }

    private void CreateSound()
    {
        try
        {
            var holder = new GameObject("Viewfinder.Audio");
            roots.Add(holder);
            shutter = ShutterSound.Create();
            sound = holder.AddComponent<AudioSource>();
            sound.playOnAwake = false;
            sound.spatialBlend = 0;
            sound.volume = 0.45f;
            sound.ignoreListenerPause = true;
            sound.clip = shutter;
        }
        catch (Exception exception)
        {
            // On failure sound stays null, and BeginCapture's null-conditional call skips
            // playback.
            MelonLoader.MelonLogger.Warning("[Viewfinder] Shutter sound unavailable: " + exception.Message);
        }
    }

    public void BeginCapture()
    {
        SetPhoto(null);
        Hide();
        sound?.Play();
    }

    public void TestImage()
    {
        if (testImage == null)
        {
            // Created once and cached; Apply with makeNoLongerReadable frees the CPU-side pixel
            // copy.
            testImage = new Texture2D(4, 2, TextureFormat.RGBA32, false)
            {
                name = "Viewfinder.DisplayTest",
                filterMode = FilterMode.Point,
            };
            testImage.SetPixels(new[]
            {
                Color.red, Color.green, Color.blue, Color.white,
                Color.cyan, Color.magenta, Color.yellow, Color.gray,
            });
            testImage.Apply(false, true);
        }
        SetImage(testImage);
        // With both times at negative infinity, develop and settle evaluate to 1 and flash to 0,
        // so the test image shows fully at once.
        exposedAt = flashAt = float.NegativeInfinity;
    }

    public void Expose(Texture texture, float? now = null)
    {
        SetImage(texture);
        // Starts the flash and a 1.6 s dissolve; ready stays false until SetPhoto, so the stamp
        // reads DEVELOPING and then FRAME A SHOT until then.
        exposedAt = flashAt = now ?? Time.unscaledTime;
        ready = false;
    }

    private void SetImage(Texture texture)
    {
        revealed = false;
        inset.enabled = true;
        image.texture = texture ?? Texture2D.whiteTexture;
        // The RawImage stays hidden; the picture quad is what draws the texture, and with no
        // texture it falls back to a dark fill behind the placeholder.
        image.enabled = false;
        picture.enabled = texture != null;
        pictureMaterial.mainTexture = texture;
        pictureMaterial.SetColor("_Color", texture == null ? new Color(0.10f, 0.12f, 0.14f) : Color.white);
        placeholder.SetActive(texture == null);
    }

    // The photo has been committed to a world plane — the card now shows the
    // scene itself.
    public void RevealScene()
    {
        revealed = true;
        picture.enabled = false;
        inset.enabled = false;
        placeholder.SetActive(false);
    }

    public void ShowImage()
    {
        revealed = false;
        // The picture comes back only once SetPhoto has marked the photo ready.
        picture.enabled = ready;
        inset.enabled = true;
    }

    public void SetPhoto(Photo photo)
    {
        if (photo is null)
        {
            SetImage(null);
            exposedAt = flashAt = float.NegativeInfinity;
            ready = false;
            return;
        }
        // If the texture is already on the card, for example from Expose, the running dissolve is
        // kept; otherwise the new image shows fully developed.
        if (image.texture != photo.Image)
        {
            SetImage(photo.Image);
            // An already developed image shows at once, without the dissolve.
            exposedAt = float.NegativeInfinity;
        }
        ready = true;
        MelonLoader.MelonLogger.Msg(
            $"[Viewfinder] Photo display: {pictureMaterial.shader.name}, {photo.Image.width}x{photo.Image.height}.");
    }

    public void Update(Transform head, Transform hand, bool active, bool framing, string status,
        float? now = null, bool held = false)
    {
        float time = now ?? Time.unscaledTime;
        // Flash falls linearly from 1 to 0 over 0.18 s; at 0.09 s it is 0.5, and the overlay alpha
        // 0.16 × 0.5² = 0.04.
        float flash = Mathf.Clamp01(1f - (time - flashAt) / 0.18f);
        root.SetActive(active);
        // The frame also stays on while the flash fades, even when framing has ended.
        frame.SetActive(active && (framing || flash > 0));
        if (!active)
            return;

        // At 0.8 s after exposure, SmoothStep(0, 1, 0.5) gives develop = 0.5. A negative-infinity
        // exposedAt divides to +infinity, which clamps to 1.
        float develop = Mathf.SmoothStep(0, 1, (time - exposedAt) / 1.6f);
        float settle = Mathf.SmoothStep(0, 1, (time - exposedAt) / 0.45f);
        pictureMaterial.SetFloat("_Develop", develop);
        flashMaterial.SetColor("_Color", new Color(1, 1, 1, 0.16f * flash * flash));

        // With no hand, the card floats 0.65 m ahead of the head, 0.28 m to the left and 0.18 m
        // down. With a hand, it sits 13 cm above the hand.
        Vector3 anchor = hand == null
            ? head.position + head.forward * 0.65f - head.right * 0.28f - head.up * 0.18f
            : hand.position + Vector3.up * 0.13f;
        Vector3 direction = anchor - head.position;
        // Squared distance under 0.12 (about 0.35 m) is pushed out to 0.35 m. A near-zero
        // direction uses head.forward instead.
        if (direction.sqrMagnitude < 0.12f)
        {
            direction = direction.sqrMagnitude > 0.0001f ? direction.normalized * 0.35f : head.forward * 0.35f;
            anchor = head.position + direction;
        }
        Vector3 toward = anchor - head.position;
        // The roll eases from +6° at settle 0 to −3° at settle 1.
        Quaternion aim = Quaternion.LookRotation(toward, head.up) *
            Quaternion.Euler(0, 0, -3 + (1 - settle) * 9);
        // While settling, the card starts 4.5 cm low at 94% scale. When held, its pose and scale
        // are left alone.
        if (!held)
        {
            root.transform.SetPositionAndRotation(anchor - head.up * ((1 - settle) * 0.045f), aim);
            root.transform.localScale = Vector3.one * (0.001f * Mathf.Lerp(0.94f, 1f, settle));
        }
        // Text is only assigned when it changes, so the label is not rewritten every frame.
        if (text.text != status) text.text = status;
        // The stamp reads what the card shows.
        string stampText = revealed ? "PLACED" : develop < 1f ? "DEVELOPING" : ready ? "VIEWFINDER" : "FRAME A SHOT";
        if (stamp.text != stampText) stamp.text = stampText;

        // The frame follows the head, 65 cm ahead of it.
        frame.transform.SetPositionAndRotation(head.position + head.forward * 0.65f, head.rotation);
        guides.SetActive(framing);
    }

    public void Hide()
    {
        // Null checks let Hide run safely during construction.
        if (root != null)
            root.SetActive(false);
        if (frame != null)
            frame.SetActive(false);
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        // Destroying each recorded root also removes the panels, labels and images parented under
        // it.
        foreach (var gameObject in roots)
        {
            if (gameObject == null) continue;
            gameObject.SetActive(false);
            UnityEngine.Object.Destroy(gameObject);
        }
        foreach (var material in materials)
            if (material != null)
                UnityEngine.Object.Destroy(material);
        if (shutter != null) UnityEngine.Object.Destroy(shutter);
        if (pictureMesh != null) UnityEngine.Object.Destroy(pictureMesh);
        if (testImage != null) UnityEngine.Object.Destroy(testImage);
    }
}
