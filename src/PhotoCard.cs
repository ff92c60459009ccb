/*
 * Wraps a visual transform in a grabbable physics proxy: a root object with a box collider, a
 * gravity-free rigidbody and the grip set up by PropGrip.Install. While nobody holds it, Follow
 * snaps the root and body onto the visual so the grip stays where the card is drawn. Each Update
 * works out who holds it. A left-hand grab is dropped at once. A right-hand grab reparents the
 * visual under the root so it rides the hand, and turns off collisions with the player rig. Detach
 * and Dispose release the grip and leave the visual unparented at its world pose.
 */
using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace Viewfinder;

internal sealed class PhotoCard : IDisposable
{
    private readonly GameObject root;
    private readonly Transform visual;
    private readonly Rigidbody body;
    private readonly BoxCollider collider;
    private readonly InteractableHost host;
    private bool disposed;

    public Transform Aim => root.transform;
    public bool Held { get; private set; }

    public PhotoCard(Transform visual)
    {
        this.visual = visual;
        root = new GameObject("Viewfinder.Card");
        // The root stays inactive while its components are added and configured, and is only
        // switched on at the end of the constructor.
        root.SetActive(false);

        try
        {
            root.transform.SetPositionAndRotation(visual.position, visual.rotation);

            // Matches the 0.35 × 0.32 m display card; the centre sits 2.5 cm low because the
            // card's paper extends further below the window than above it.
            var grip = new Bounds(new Vector3(0, -0.025f, 0), new Vector3(0.35f, 0.32f, 0.012f));
            collider = root.AddComponent<BoxCollider>();
            collider.center = grip.center;
            collider.size = grip.size;

            body = root.AddComponent<Rigidbody>();
            body.mass = 0.08f;
            body.useGravity = false;
            body.drag = 1;
            body.angularDrag = 1;
            body.interpolation = RigidbodyInterpolation.None;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            host = PropGrip.Install(body, grip);

            // The includeInactive flag matters here: the root is still inactive, so a plain search
            // would not find the grip PropGrip created.
            var generic = root.GetComponentInChildren<GenericGrip>(true);
            generic.gripOptions = InteractionOptions.AllowVelocity;
            generic.radius = 0.16f;
            generic.priority = 20;
            // Wide, shallow collider covering the whole face.
            generic.gripColliders[0].Cast<BoxCollider>().size = new Vector3(0.43f, 0.40f, 0.18f);

            root.SetActive(true);
            // Collider stays off until a right-hand grab; the last line of Update keeps
            // collider.enabled equal to Held.
            collider.enabled = false;
        }
        catch
        {
            // Fields not yet assigned are null here, and Dispose and Detach check for that before
            // touching them.
            Dispose();
            throw;
        }
    }

    public void Update()
    {
        if (disposed)
            return;

        // The left hand never keeps the card.
        if (IsHeldBy(Player.LeftHand))
            Player.LeftHand.DetachObject();

        var held = IsHeldBy(Player.RightHand);
        if (held != Held)
        {
            if (held)
            {
                // Zeroing the local pose snaps the visual onto the grabbed root, so the card's
                // image follows the hand.
                visual.SetParent(root.transform, false);
                visual.localPosition = Vector3.zero;
                visual.localRotation = Quaternion.identity;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                collider.enabled = true;
                IgnoreRig();
            }
            else
            {
                // worldPositionStays keeps the card where it was released; from then on Follow
                // moves the root back onto the visual.
                visual.SetParent(null, true);
                body.interpolation = RigidbodyInterpolation.None;
            }
            Held = held;
        }

        // Reapplied every frame, so outside changes to isKinematic or useGravity do not last.
        if (body.isKinematic) body.isKinematic = false;
        if (body.useGravity) body.useGravity = false;
        if (collider.enabled != Held) collider.enabled = Held;
    }

    public void Follow()
    {
        if (disposed || Held)
            return;

        var position = visual.position;
        var rotation = visual.rotation;
        root.transform.SetPositionAndRotation(position, rotation);
        // Velocities are cleared and both the transform and the body pose are set, so the body
        // does not drift away from the visual between frames.
        body.velocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.position = position;
        body.rotation = rotation;
    }

    /// <summary>
    /// Runs on every grab and only covers rig colliders that are enabled and active at that moment.
    /// </summary>
    private void IgnoreRig()
    {
        if (Player.RigManager == null)
            return;

        foreach (var collider in Player.RigManager.GetComponentsInChildren<Collider>(true))
            if (collider != null && collider.enabled && collider.gameObject.activeInHierarchy)
                Physics.IgnoreCollision(this.collider, collider, true);
    }

    private bool IsHeldBy(Hand hand)
    {
        if (hand == null)
            return false;

        // Checks the host's hand list first, then falls back to whatever object the hand reports
        // holding.
        Il2CppSystem.Collections.Generic.List<Hand> hostHands = host._hands;
        if (hostHands is not null)
            for (int i = 0; i < hostHands.Count; i++)
                if (hostHands[i] == hand)
                    return true;

        var held = Player.GetObjectInHand(hand);
        return held != null && held.transform.IsChildOf(root.transform);
    }

    public void Detach()
    {
        if (host != null && host.IsAttached)
            host.ForceDetach(true);
        if (Held)
        {
            visual.SetParent(null, true);
            body.interpolation = RigidbodyInterpolation.None;
        }
        Held = false;
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed)
            return;
        disposed = true;
        Detach();
        if (visual != null)
            visual.SetParent(null, true);
        if (root != null)
        {
            root.SetActive(false);
            UnityEngine.Object.Destroy(root);
        }
    }
}
