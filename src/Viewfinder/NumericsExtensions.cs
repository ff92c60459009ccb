/*
 * Extension shorthands that pass Unity vectors and matrices to MeshReader's System.Numerics
 * conversions.
 */
namespace Viewfinder;

internal static class NumericsExtensions
{
    public static System.Numerics.Vector3 ToNumerics(this UnityEngine.Vector3 value) => MeshReader.ToNumerics(value);
    public static System.Numerics.Matrix4x4 ToNumerics(this UnityEngine.Matrix4x4 value) => MeshReader.ToNumerics(value);
}
