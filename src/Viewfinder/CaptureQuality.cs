/*
 * A capture is usable when it has surfaces and no more failures than surfaces.
 */
namespace Viewfinder;

internal static class CaptureQuality
{
    public static bool IsUsable(int surfaces, int failed) => surfaces > 0 && failed <= surfaces;
}
