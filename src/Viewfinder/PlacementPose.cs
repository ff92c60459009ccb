/*
 * Turns hand rotation into a photo placement rotation. The first call after Reset records the hand
 * and a heading about Y only. Later calls apply the hand's motion since then, the heading, a turn
 * in degrees and the photo's tilt.
 */
using System;
using System.Numerics;

namespace Viewfinder;

internal sealed class PlacementPose
{
    private Quaternion referenceHand;
    private Quaternion referenceYaw;
    private bool calibrated;

    public void Reset() => calibrated = false;

    public Quaternion Update(Quaternion hand, Quaternion photoTilt, float turn)
    {
        hand = Quaternion.Normalize(hand);
        if (!calibrated)
        {
            referenceHand = hand;
            var grip = Vector3.Transform(Vector3.UnitZ, hand);
            // Heading comes from the hand's forward direction on the horizontal plane. Example:
            // forward (1,0,0) gives π/2. When forward is nearly vertical, the right axis is used.
            float yaw = grip.X * grip.X + grip.Z * grip.Z > 1e-6f
                ? MathF.Atan2(grip.X, grip.Z)
                : MathF.Atan2(-Vector3.Transform(Vector3.UnitX, hand).Z,
                               Vector3.Transform(Vector3.UnitX, hand).X);
            referenceYaw = Quaternion.CreateFromAxisAngle(Vector3.UnitY, yaw);
            calibrated = true;
        }

        var rotated = hand * Quaternion.Inverse(referenceHand);
        var turned = Quaternion.CreateFromAxisAngle(Vector3.UnitY, turn * MathF.PI / 180f);
        return Quaternion.Normalize(rotated * referenceYaw * turned * photoTilt);
    }
}
