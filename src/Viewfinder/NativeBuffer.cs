/*
 * Reads the contents of a Direct3D 11 GPU buffer into a managed byte array by calling COM methods
 * directly through each object's function table. Read gets the device and immediate context from
 * the buffer, creates a staging buffer described like the source, copies into it, maps it, and
 * copies the mapped bytes out. Every interface it obtains is released in finally blocks, even when
 * a step fails.
 */
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;

namespace Viewfinder
{
    internal static class NativeBuffer
    {
        /// <summary>
        /// A COM object's first pointer-sized field points to its function table, and the entries
        /// are indexed from it.
        /// </summary>
        private static unsafe nint* Table(nint instance)
            => (nint*)*(nint*)instance;

        // Copies the buffer through a CPU-readable staging copy, since the GPU
        // buffer itself can't be mapped for reading.
        public static unsafe byte[] Read(nint buffer, int size)
        {
            // Handles start at zero so the finally block can tell which ones were obtained before
            // a failure.
            nint device = 0, context = 0, staging = 0;
            try
            {
                ((delegate* unmanaged[Stdcall]<nint, nint*, void>)Table(buffer)[3])(buffer, &device);
                ((delegate* unmanaged[Stdcall]<nint, nint*, void>)Table(device)[40])(device, &context);
                // The description is read from the source buffer and then changed, so the staging
                // copy has the same size but no binding and CPU read access.
                Description description;
                ((delegate* unmanaged[Stdcall]<nint, Description*, void>)Table(buffer)[10])(buffer, &description);
                description.Usage = 3;
                description.CpuAccessFlags = 0x20000;
                description.BindFlags = 0;
                description.MiscFlags = 0;
                Check(((delegate* unmanaged[Stdcall]<nint, Description*, nint, nint*, int>)Table(device)[3])(device, &description, 0, &staging), "create a staging buffer");
                ((delegate* unmanaged[Stdcall]<nint, nint, nint, void>)Table(context)[47])(context, staging, buffer);
                Mapped mapped;
                Check(((delegate* unmanaged[Stdcall]<nint, nint, uint, int, uint, Mapped*, int>)Table(context)[14])(context, staging, 0, 1, 0, &mapped), "map the staging buffer");
                // The inner finally unmaps before the outer finally releases the staging buffer,
                // so the order of these two blocks matters.
                try
                {
                    var bytes = new byte[size];
                    // Copies exactly size bytes, so size must not exceed the buffer's byte width.
                    Marshal.Copy(mapped.Data, bytes, 0, size);
                    return bytes;
                }
                finally
                {
                    ((delegate* unmanaged[Stdcall]<nint, nint, uint, void>)Table(context)[15])(context, staging, 0);
                }
            }
            finally
            {
                Release(staging);
                Release(context);
                Release(device);
            }
        }

        /// <summary>
        /// Drops one reference through the object's table; zero handles are skipped.
        /// </summary>
        private static unsafe void Release(nint instance)
        {
            if (instance != 0) ((delegate* unmanaged[Stdcall]<nint, uint>)Table(instance)[2])(instance);
        }

        private static void Check(int result, string step)
        {
            // A negative HRESULT means failure; for example, -1 is reported as 0xFFFFFFFF.
            if (result < 0) throw new InvalidOperationException($"Direct3D 11 could not {step} (0x{result:X8}).");
        }

        /// <summary>
        /// Sequential layout so the fields match the native buffer description that is passed by
        /// pointer.
        /// </summary>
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
