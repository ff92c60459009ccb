using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;

namespace Viewfinder
{
    internal static class NativeBuffer
    {
        private static unsafe nint* Table(nint instance)
            => (nint*)*(nint*)instance;

        [StructLayout(LayoutKind.Sequential)]
        internal struct Description
        {
            public uint ByteWidth;
            public uint Usage;
            public uint BindFlags;
            public uint CpuAccessFlags;
            public uint MiscFlags;
            public uint StructureStride;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Mapped
        {
            public nint Data;
            public uint RowPitch;
            public uint DepthPitch;
        }
    }
}
