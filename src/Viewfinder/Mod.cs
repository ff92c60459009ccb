/*
 * Runs a photo mode: it captures a photo from the player's head, shows it on a wrist display,
 * previews it as a projection in front of the hand, and places up to six copies into the level.
 * Photos can also be saved to and loaded from PhotoStore through a BoneMenu page. OnLateUpdate is
 * the per-frame driver. Each frame it advances at most one running job, checked in the order
 * capture, storage, placement, and only when none is running does it read take, place and undo
 * input. The fields photo, preview, display and card are shared by all handlers. Level events and
 * errors tear them down through Reset or StopOnError.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime;
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR;
using Object = UnityEngine.Object;
namespace Viewfinder
{
    public sealed class Mod : MelonMod
    {
        /// <summary>
        /// Projections already placed in the level, capped at six by PlacePhoto and disposed by
        /// Undo, ClearPlaced and Reset.
        /// </summary>
        private readonly List<Projection> placed = new();
        /// <summary>
        /// Eases the controller rotation used for the preview; it is reset whenever the photo or
        /// the grab setting changes.
        /// </summary>
        private readonly PlacementPose wrist = new();
        /// <summary>
        /// Per-entry subpages of the library page, kept so RefreshLibrary can remove them before it
        /// rebuilds the list.
        /// </summary>
        private readonly List<Page> savedPages = new();
        private string photoName = "Photo";
        private Photo photo;
        private Projection preview;
        private PhotoDisplay display;
        private PhotoCard card;
        /// <summary>
        /// The capture, placement and storage jobs are stepped once per frame by OnLateUpdate; each
        /// starter refuses while another of them is running.
        /// </summary>
        private CaptureJob capture;
        private IEnumerator placement;
        private IEnumerator storage;
        /// <summary>
        /// Text shown by UpdateDisplay while the storage enumerator runs.
        /// </summary>
        private string storageStatus = "";
        private Page library;
        /// <summary>
        /// Zero-based page of the saved-photo list, 20 entries per page.
        /// </summary>
        private int libraryPage;
        private bool diagnostic;
        /// <summary>
        /// Held flags start true, so a button already down when photo mode starts is not read as a
        /// fresh press.
        /// </summary>
        private bool rightHeld = true, leftHeld = true, stickHeld = true;
        private string message = "";
        private Page menuParent;
        private Page menu;
        private MelonPreferences_Entry<float> depth, distance, scale;
        private MelonPreferences_Entry<bool> grabPicture;
        private bool enabled, loading, initialized, imageShown;
        private float turn;
        /// <summary>
        /// Environment.TickCount64 value, in milliseconds, after which the menu is checked again.
        /// </summary>
        private long nextMenu;
        /// <summary>
        /// Time.unscaledTime until which the text from Say overrides the usual hints.
        /// </summary>
        private float messageUntil;

        /// <summary>
        /// Registers the preferences and clamps the stored values into the ranges the menu sliders
        /// use; for example, a saved depth of 30 becomes 24 and a NaN depth becomes 12. The level
        /// hooks drive the loading flag that OnLateUpdate checks.
        /// </summary>
        public override void OnInitializeMelon()
        {
            MelonPreferences_Category settings = MelonPreferences.CreateCategory("Viewfinder");
            depth = settings.CreateEntry("CaptureDepth", 12f);
            distance = settings.CreateEntry("PlacementDistance", 3f);
            scale = settings.CreateEntry("PhotoScale", 1f);
            grabPicture = settings.CreateEntry("GrabPicture", false);
            depth.Value = Clamp(depth.Value, 6, 24, 12);
            distance.Value = Clamp(distance.Value, 1, 12, 3);
            scale.Value = Clamp(scale.Value, 0.25f, 3, 1);
            Hooking.OnLevelLoading += LevelLoading;
            Hooking.OnLevelUnloaded += LevelUnloaded;
            Hooking.OnLevelLoaded += LevelLoaded;
            initialized = true;
            MelonLogger.Msg("[Viewfinder] Open BoneMenu > Viewfinder > Toggle photo mode. F7 also toggles it.");
        }

        /// <summary>
        /// A NaN or infinite value gets the fallback; a finite value is clamped, so Clamp(0.1,
        /// 0.25, 3, 1) returns 0.25.
        /// </summary>
        private static float Clamp(float value, float min, float max, float fallback)
            => float.IsFinite(value) ? Mathf.Clamp(value, min, max) : fallback;

        public override void OnLateUpdate()
        {
            if (!initialized) return;
            try
            {
                // Checks the menu every 3 seconds; BuildMenu returns at once unless the root page
                // changed or no menu exists yet.
                if (Environment.TickCount64 >= nextMenu)
                {
                    nextMenu = Environment.TickCount64 + 3000;
                    BuildMenu();
                }

                var keyboard = Keyboard.current;
                if (keyboard?.f7Key.wasPressedThisFrame == true) Toggle();

                // While a level loads or the rig is missing, the display stays hidden and any
                // active state is torn down.
                if (loading || Player.Head == null || Player.RigManager == null ||
                    HelperMethods.IsLoading())
                {
                    display?.Hide();
                    if (enabled || capture != null || placement != null || storage != null) Reset();
                    return;
                }

                // A trigger counts as down above 0.75; takePressed is true only on the first frame
                // it crosses, because rightHeld still holds the previous frame's state.
                bool rightButton = Player.RightController != null &&
                    Player.RightController.GetPrimaryInteractionButtonAxis() > 0.75f;
                bool leftButton = Player.LeftController != null &&
                    Player.LeftController.GetPrimaryInteractionButtonAxis() > 0.75f;
                bool takePressed = rightButton && !rightHeld;
                bool placePressed = leftButton && !leftHeld;
                rightHeld = rightButton;
                leftHeld = leftButton;
                // A stick click is read both from the rig controller and from the generic XR
                // right-hand device, and either source counts.
                bool stickButton = Player.RightController?.GetThumbStick() == true;
                var rightSide = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
                if (rightSide.TryGetFeatureValue(UnityEngine.XR.CommonUsages.primary2DAxisClick, out bool genericClick))
                    stickButton |= genericClick;
                bool stickPressed = stickButton && !stickHeld;
                stickHeld = stickButton;

                // Exit input is honoured only while photo mode is on, and the method returns so
                // nothing else acts on the same frame.
                if (enabled && (stickPressed ||
                    (Player.RightController?.GetBButtonDown() == true) ||
                    (Player.RightController?.GetThumbStickDown() == true) ||
                    keyboard?.escapeKey.wasPressedThisFrame == true))
                { Toggle(); return; }

                card?.Update();

                // While a capture runs, no input is handled. The image goes to the display once,
                // as soon as it is ready, and the capture finishes on the first frame Step returns
                // false.
                if (capture != null)
                {
                    bool busy = capture.Step();
                    if (capture.ImageReady && !imageShown)
                    {
                        display.Expose(capture.Image);
                        imageShown = true;
                    }
                    if (!busy)
                        FinishCapture();
                    UpdateDisplay();
                    return;
                }
                // The save or load enumerator advances one step per frame. A failure here is
                // reported with Say and only drops the job, while photo mode keeps running.
                if (storage != null)
                {
                    try
                    {
                        if (!storage.MoveNext())
                        {
                            (storage as IDisposable)?.Dispose();
                            storage = null;
                        }
                    }
                    catch (Exception storageError)
                    {
                        (storage as IDisposable)?.Dispose();
                        storage = null;
                        Say("Photo file failed: " + storageError.Message);
                        MelonLogger.Error($"[Viewfinder] Photo file: {storageError}");
                    }
                    UpdateDisplay();
                    return;
                }
                if (placement != null)
                {
                    if (!placement.MoveNext()) FinishPlacement();
                    UpdateDisplay();
                    return;
                }
                if (!enabled)
                {
                    display?.Hide();
                    return;
                }
                // In display-test mode only the display is refreshed, and the triggers are
                // ignored.
                if (diagnostic)
                {
                    UpdateDisplay();
                    return;
                }

                // Undo does nothing while a placement is running or nothing is placed.
                if (keyboard?.backspaceKey.wasPressedThisFrame == true) Undo();

                // The left trigger or R always retakes; the right trigger or Space takes a photo
                // when none exists and places otherwise. The left trigger is checked first, so it
                // wins when both are pressed.
                if (placePressed || keyboard?.rKey.wasPressedThisFrame == true)
                    TakePhoto();
                else if (takePressed || keyboard?.spaceKey.wasPressedThisFrame == true)
                {
                    if (photo == null) TakePhoto();
                    else PlacePhoto();
                }
                // The preview follows the hand only while no capture or placement is running.
                if (preview != null && placement == null && capture == null) UpdatePreview();
                UpdateDisplay();
            }
            catch (Exception error) { StopOnError(error); }
        }

        /// <summary>
        /// Builds the menu once per root page. Since &amp;&amp; binds tighter than ||, it returns
        /// when the root is missing, or when the same root already has a menu. Most actions pass
        /// through Guard, so an exception stops photo mode instead of escaping into BoneMenu.
        /// </summary>
        private void BuildMenu()
        {
            if (Page.Root == null || ReferenceEquals(menuParent, Page.Root) && menu != null) return;
            menuParent = Page.Root;
            menu = menuParent.CreatePage("Viewfinder", Color.cyan, 0, true);
            menu.CreateFunction("Toggle photo mode", Color.cyan, () => Guard(Toggle));
            menu.CreateFunction("Take / Retake photo", Color.white, () => Guard(TakePhoto));
            menu.CreateFunction("Place photo", Color.green, () => Guard(PlacePhoto));
            menu.CreateFunction("Clear all placements", Color.yellow, () => Guard(ClearPlaced));
            menu.CreateFunction("Show photo image", Color.white, () => Guard(() =>
            {
                if (photo != null) display?.ShowImage();
            }));
            menu.CreateFunction("Recenter wrist rotation", Color.white, wrist.Reset);
            menu.CreateFunction("Undo last placement", Color.yellow, () => Guard(Undo));
            menu.CreateFunction("Discard photo", Color.white, () => Guard(Discard));
            menu.CreateFunction("Test photo display", Color.white, () => Guard(TestDisplay));
            // The library page is new, so subpages tracked for the old one are dropped before
            // RefreshLibrary fills it.
            library = menu.CreatePage("Saved photos", Color.cyan, 0, true);
            savedPages.Clear();
            RefreshLibrary();

            Page settings = menu.CreatePage("Settings", Color.white, 0, true);
            // Switching grab mode releases the held card and resets the wrist easing.
            // UpdatePreview then hides or shows the existing preview, unless a placement is
            // running.
            settings.CreateBool("Grab picture to place", Color.cyan, grabPicture.Value,
                value => Guard(() =>
                {
                    ReleaseCard();
                    grabPicture.Value = value;
                    wrist.Reset();
                    UpdateDisplay();
                    if (placement == null) UpdatePreview();
                }));
            settings.CreateFloat("Capture depth", Color.white, depth.Value, 2, 6, 24,
                value => depth.Value = value);
            settings.CreateFloat("Placement distance", Color.white, distance.Value, 0.5f, 1, 12,
                value => distance.Value = value);
            settings.CreateFloat("Photo scale", Color.white, scale.Value, 0.25f, 0.25f, 3,
                value => scale.Value = value);
            // The rotation lives only in the turn field, not in preferences, so it starts at 0
            // each session.
            settings.CreateFloat("Rotation", Color.white, turn, 15, -180, 180,
                value => turn = value);
            // Restores distance, scale and rotation, but leaves capture depth and the grab setting
            // alone.
            settings.CreateFunction("Reset placement settings", Color.white, () =>
            {
                distance.Value = 3;
                scale.Value = 1;
                turn = 0;
            });
            MelonLogger.Msg("[Viewfinder] BoneMenu ready.");
        }

        /// <summary>
        /// Rebuilds the library list for the current page. It asks PhotoStore for 21 entries and
        /// shows 20; the 21st only tells it a next page exists. For example, page 2 asks for offset
        /// 40 and count 21, and if 21 entries come back it shows 40 to 59 plus Next.
        /// </summary>
        private void RefreshLibrary()
        {
            if (library == null) return;
            // Subpages are removed before RemoveAll clears the page's own elements.
            foreach (Page savedPage in savedPages)
                library.RemovePage(savedPage);
            savedPages.Clear();
            library.RemoveAll();
            library.CreateString("Photo name", Color.white, photoName,
                value => photoName = value);
            library.CreateFunction("Save current photo", Color.green,
                () => Guard(SavePhoto));
            library.CreateFunction("Refresh", Color.white, () => Guard(RefreshLibrary));
            if (libraryPage > 0)
                library.CreateFunction("Previous page", Color.white,
                    () => Guard(() => { libraryPage--; RefreshLibrary(); }));
            var entries = PhotoStore.List(libraryPage * 20, 21);
            if (entries.Count > 20)
                library.CreateFunction("Next page", Color.white,
                    () => Guard(() => { libraryPage++; RefreshLibrary(); }));
            foreach (var entry in entries.Take(20))
            {
                Page page = library.CreatePage(entry.Name, Color.white, 0, true);
                savedPages.Add(page);
                page.CreateFunction("Load photo", Color.green,
                    () => Guard(() => LoadPhoto(entry)));
                page.CreateFunction("Delete photo", Color.red, () => Guard(() =>
                {
                    // Opens the library page before rebuilding, because the entry's own page is
                    // removed by RefreshLibrary.
                    PhotoStore.Delete(entry);
                    Menu.OpenPage(library);
                    RefreshLibrary();
                    Say("Saved photo deleted.");
                }));
            }
        }

        /// <summary>
        /// Starts an asynchronous save that OnLateUpdate steps; it is refused with no photo, in
        /// display-test mode, or while any job runs. On completion it goes back to the first page.
        /// </summary>
        private void SavePhoto()
        {
            if (photo == null || diagnostic) { Say("Take a photo first."); return; }
            if (capture != null || placement != null || storage != null)
            { Say("Wait for the current action."); return; }
            storageStatus = "Saving photo...";
            storage = PhotoStore.Save(photo, photoName, entry =>
            {
                libraryPage = 0;
                RefreshLibrary();
                Say("Photo saved: " + entry.Name);
            });
        }

        /// <summary>
        /// Cancels all jobs, turns photo mode on and starts the load enumerator. Its callback swaps
        /// the loaded photo in through UsePhoto.
        /// </summary>
        private void LoadPhoto(PhotoStore.Entry entry)
        {
            if (!Ready()) { Say("Load a level first."); return; }
            CancelActions();
            diagnostic = false;
            enabled = true;
            display ??= new PhotoDisplay();
            storageStatus = "Loading photo...";
            storage = PhotoStore.Load(entry, next =>
            {
                UsePhoto(next);
                Say("Photo loaded: " + entry.Name + "\nRight trigger: place");
            });
        }

        /// <summary>
        /// Makes a photo current. The new projection is built and the display set before any old
        /// state is touched, so a throw from SetPhoto disposes only the new projection and leaves
        /// the old photo and preview in place. The caller still owns next if this throws.
        /// </summary>
        private void UsePhoto(Photo next)
        {
            ReleaseCard();
            display ??= new PhotoDisplay();
            var nextPreview = new Projection(next, !grabPicture.Value);
            try
            {
                display.SetPhoto(next);
            }
            catch
            {
                nextPreview.Dispose();
                throw;
            }
            preview?.Dispose();
            photo?.Release();
            photo = next;
            preview = nextPreview;
            diagnostic = false;
            wrist.Reset();
        }

        /// <summary>
        /// Enters display-test mode; OnLateUpdate then only refreshes the display until a stick
        /// click calls Toggle, which turns the mode off.
        /// </summary>
        private void TestDisplay()
        {
            if (!Ready()) { Say("Load a level first."); return; }
            CancelActions();
            ReleaseCard();
            enabled = true;
            diagnostic = true;
            display ??= new PhotoDisplay();
            display.TestImage();
            Say("Display test: eight color bars\nRight stick click: exit");
        }

        private void Guard(Action action)
        {
            try { action(); } catch (Exception error) { StopOnError(error); }
        }

        /// <summary>
        /// Stops photo mode after an exception by cancelling jobs and dropping the photo; placed
        /// projections and the display object are kept, with the display hidden.
        /// </summary>
        private void StopOnError(Exception error)
        {
            CancelActions();
            ReleaseCard();
            enabled = false;
            display?.SetPhoto(null);
            photo?.Release();
            photo = null;
            display?.Hide();
            MelonLogger.Error($"[Viewfinder] Photo mode stopped: {error}");
        }

        private bool Ready() => !loading && Player.Head != null && Player.RigManager != null &&
            !HelperMethods.IsLoading();

        /// <summary>
        /// Flips photo mode. Setting the held flags to true keeps the press that toggled from also
        /// taking or placing a photo. Turning off cancels jobs and the preview but keeps the photo
        /// and the placements; turning on rebuilds a missing preview from the photo.
        /// </summary>
        private void Toggle()
        {
            if (!Ready()) { Say("Load a level first."); return; }

            enabled = !enabled;
            diagnostic = false;
            rightHeld = leftHeld = stickHeld = true;
            if (!enabled)
            {
                CancelActions();
                ReleaseCard();
                display?.Hide();
                return;
            }

            display ??= new PhotoDisplay();
            display.SetPhoto(photo);
            if (photo != null && preview == null)
                preview = new Projection(photo, !grabPicture.Value);
            UpdatePreview();
            Say(photo == null ? "Right trigger: take photo\nRight stick click: exit"
                : "Right trigger: place | Left: retake\nRight stick click: exit");
        }

        /// <summary>
        /// Starts a capture unless one is not ready or a job runs. The right hand must be empty,
        /// unless it holds the picture card.
        /// </summary>
        private void TakePhoto()
        {
            if (!Ready() || capture != null || placement != null || storage != null) return;
            var held = Player.GetObjectInHand(Player.RightHand);
            if (held != null && card?.Held != true)
            { Say("Empty your right hand first."); return; }
            ReleaseCard();

            enabled = true;
            diagnostic = false;
            display ??= new PhotoDisplay();
            display.BeginCapture();
            imageShown = false;

            // The preview stays hidden during capture; UsePhoto replaces it when the capture
            // finishes.
            if (preview != null) preview.Root.SetActive(false);

            // Uses the first enabled stereo game camera, falling back to Camera.main.
            Camera source = Camera.main;
            foreach (var camera in Camera.allCameras)
                if (camera.enabled && camera.stereoEnabled &&
                    camera.cameraType == CameraType.Game)
                { source = camera; break; }
            capture = new CaptureJob(Player.Head, source, depth.Value);
        }

        /// <summary>
        /// The job is disposed before UsePhoto. If UsePhoto throws, it did not take the result, so
        /// the result is released here and the error goes up to OnLateUpdate's catch.
        /// </summary>
        private void FinishCapture()
        {
            Photo result = capture.TakeResult();
            capture.Dispose();
            capture = null;
            try
            {
                UsePhoto(result);
            }
            catch
            {
                result.Release();
                throw;
            }
            UpdatePreview();
            string lost = result.Limited || result.Skipped > 0
                ? "\nSome geometry was skipped." : "";
            Say("Photo ready" + lost + "\nRight trigger: place | Left: retake");
            MelonLogger.Msg($"[Viewfinder] Captured {result.Parts.Count} surfaces, " +
                $"{result.Triangles} triangles, {result.GpuMeshes} GPU meshes, " +
                $"{result.Skipped} skipped meshes. Limited: {result.Limited}.");
        }

        /// <summary>
        /// Starts placing the preview. It is refused at six placements. In grab mode the card must
        /// be held and the preview is aligned through its picture plane from the head position;
        /// otherwise the right hand must be empty and the preview follows the hand.
        /// </summary>
        private void PlacePhoto()
        {
            if (!Ready() || photo == null || capture != null || placement != null ||
                storage != null || diagnostic)
                return;
            if (placed.Count >= 6) { Say("Six placements reached. Undo or clear one."); return; }
            if (grabPicture.Value)
            {
                if (card?.Held != true)
                { Say("Grab the picture with your right hand first."); return; }
            }
            else if (Player.GetObjectInHand(Player.RightHand) != null) { Say("Empty your right hand first."); return; }

            enabled = true;
            if (preview == null) preview = new Projection(photo, !grabPicture.Value);
            if (grabPicture.Value)
            {
                try
                {
                    preview.AlignThroughCard(display.PicturePlane, Player.Head.position,
                        scale.Value);
                }
                catch (ArgumentException invalidCard)
                {
                    // An ArgumentException from the alignment only cancels this placement; any
                    // other exception propagates.
                    Say(invalidCard.Message);
                    return;
                }
            }
            else UpdatePreview();
            placement = preview.Place();
            Say("Placing photo...");
        }

        /// <summary>
        /// The placed preview moves into the placed list for good, and a fresh preview of the same
        /// photo is built for the next placement.
        /// </summary>
        private void FinishPlacement()
        {
            (placement as IDisposable)?.Dispose();
            placement = null;
            placed.Add(preview);
            preview = null;
            display?.RevealScene();
            preview = new Projection(photo, !grabPicture.Value);
            UpdatePreview();
            Say($"Photo placed ({placed.Count}/6)\nRight trigger: place again | Left: retake");
        }

        /// <summary>
        /// In grab mode the preview is hidden. Otherwise it sits distance in front of the right
        /// controller, or the head when there is no controller, rotated by the wrist easing of the
        /// device rotation, the photo's captured tilt and the turn angle.
        /// </summary>
        private void UpdatePreview()
        {
            if (photo == null || preview == null) return;
            if (grabPicture.Value)
            {
                preview.Root.SetActive(false);
                return;
            }
            preview.Root.SetActive(true);
            var controller = Player.RightController;
            Transform source = controller != null ? controller.transform : Player.Head;
            Quaternion device = source.rotation;
            Quaternion captured = photo.Tilt;
            // Unity and System.Numerics quaternions are converted field by field, in the same x,
            // y, z, w order.
            var eased = wrist.Update(
                new System.Numerics.Quaternion(device.x, device.y, device.z, device.w),
                new System.Numerics.Quaternion(captured.x, captured.y, captured.z, captured.w), turn);
            preview.Move(source, distance.Value, scale.Value,
                new Quaternion(eased.X, eased.Y, eased.Z, eased.W));
        }

        /// <summary>
        /// Creates the card when grab mode, an idle photo and photo mode all hold, and releases it
        /// otherwise. Text is chosen in this order: display test, capture status, storage status,
        /// placing, a recent Say message, then hints. A message said at time 10 shows until 15,
        /// unless a job is running.
        /// </summary>
        private void UpdateDisplay()
        {
            if (display == null || Player.Head == null) return;
            bool wantCard = enabled && grabPicture.Value && photo != null && capture == null &&
                !diagnostic;
            if (wantCard && card == null) card = new PhotoCard(display.Card);
            else if (!wantCard) ReleaseCard();
            string text = diagnostic ? "Display test: eight color bars\nRight stick click: exit"
                : capture?.Status
                ?? (storage != null ? storageStatus
                : placement != null ? "Placing photo..."
                : Time.unscaledTime < messageUntil ? message
                : photo == null ? "Right trigger: take photo\nRight stick click: exit"
                : grabPicture.Value ? "Grab picture: right hand\nRight trigger: place | Left: retake"
                : "Right trigger: place | Left: retake\nRight stick click: exit");
            Transform guide = Player.LeftController != null
                ? Player.LeftController.transform
                : Player.LeftHand != null ? Player.LeftHand.transform : null;
            // The display is shown while photo mode is on, except during a capture whose image is
            // not yet ready.
            display.Update(Player.Head, guide, enabled && (capture == null || capture.ImageReady),
                !diagnostic && photo == null && capture == null && storage == null, text,
                null, card?.Held == true);
            card?.Follow();
        }

        /// <summary>
        /// Shows the text for 5 seconds of unscaled time, so pausing does not extend it; the log
        /// copy is flattened to one line.
        /// </summary>
        private void Say(string text)
        {
            message = text;
            messageUntil = Time.unscaledTime + 5;
            MelonLogger.Msg("[Viewfinder] " + text.Replace('\n', ' '));
        }

        private void ReleaseCard()
        {
            card?.Dispose();
            card = null;
        }

        private void Undo()
        {
            if (placement != null || placed.Count == 0) return;
            int last = placed.Count - 1;
            placed[last].Dispose();
            placed.RemoveAt(last);
            Say("Last placement removed.");
        }

        /// <summary>
        /// A running placement's preview is disposed with it, and a fresh preview is then built so
        /// placing can continue.
        /// </summary>
        private void ClearPlaced()
        {
            bool retake = placement != null;
            if (retake)
            {
                (placement as IDisposable)?.Dispose();
                placement = null;
                preview?.Dispose();
                preview = null;
            }
            foreach (Projection item in placed) item.Dispose();
            placed.Clear();
            if (retake && photo != null)
            {
                preview = new Projection(photo, !grabPicture.Value);
                UpdatePreview();
            }
            Say("All placements cleared.");
        }

        /// <summary>
        /// Stops the jobs and drops the preview, but keeps the photo, the card, the placements and
        /// the display.
        /// </summary>
        private void CancelActions()
        {
            (storage as IDisposable)?.Dispose();
            storage = null;
            capture?.Dispose();
            capture = null;
            (placement as IDisposable)?.Dispose();
            placement = null;
            preview?.Dispose();
            preview = null;
        }

        /// <summary>
        /// Drops the current photo; placements already in the level stay.
        /// </summary>
        private void Discard()
        {
            CancelActions();
            ReleaseCard();
            display?.SetPhoto(null);
            photo?.Release();
            photo = null;
            Say("Photo discarded.");
        }

        /// <summary>
        /// Full teardown to the state before photo mode, including placements and the display
        /// object.
        /// </summary>
        private void Reset()
        {
            enabled = false;
            diagnostic = false;
            CancelActions();
            ReleaseCard();
            foreach (Projection item in placed) item.Dispose();
            placed.Clear();
            display?.Dispose();
            display = null;
            photo?.Release();
            photo = null;
            rightHeld = leftHeld = stickHeld = true;
            wrist.Reset();
        }

        /// <summary>
        /// Loading and unloading set the loading flag and loaded clears it; each one resets.
        /// </summary>
        private void LevelLoading(LevelInfo level) { loading = true; Reset(); }
        private void LevelLoaded(LevelInfo level) { loading = false; Reset(); }
        private void LevelUnloaded() { loading = true; Reset(); }

        /// <summary>
        /// Unhooks the level events, tears everything down and releases the shared display assets;
        /// skipped if initialization never completed.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            if (!initialized) return;
            Hooking.OnLevelLoading -= LevelLoading;
            Hooking.OnLevelLoaded -= LevelLoaded;
            Hooking.OnLevelUnloaded -= LevelUnloaded;
            Reset();
            DisplayAssets.Dispose();
            initialized = false;
        }
    }
}
