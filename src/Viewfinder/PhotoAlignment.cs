/*
 * Builds a matrix that scales and positions a flat picture of the given size at an offset in front
 * of a perspective view.
 */
using System;
using System.Numerics;

namespace Viewfinder;
internal static class PhotoAlignment {
    public static Matrix4x4 Create(Vector3 offset, float width, float height, float fieldOfView, float aspect) {
        // Rejects non-finite input, non-positive size or aspect, a field of view outside the open
        // range from 0 to 180, and depth within 0.03 of zero.
        bool invalid = !float.IsFinite(offset.X) || !float.IsFinite(offset.Y) || !float.IsFinite(offset.Z) ||
            !float.IsFinite(width) || !float.IsFinite(height) || width <= 0f || height <= 0f || Math.Abs(offset.Z) < 0.03f ||
            !float.IsFinite(fieldOfView) || fieldOfView <= 0f || fieldOfView >= 180f || !float.IsFinite(aspect) || aspect <= 0f;
        if (invalid) throw new ArgumentException("Hold the picture facing your view.");
        // The angle term is the half field of view in radians; at 90 degrees its tangent is 1, so
        // height 2 gives depthScale 1.
        var depthScale = height / (2f * MathF.Tan(fieldOfView * MathF.PI / 360f));
        return new(width / (height * aspect), 0, 0, 0,
            0, 1, 0, 0,
            offset.X / depthScale, offset.Y / depthScale, offset.Z / depthScale, 0,
            0, 0, 0, 1);
    }
}
