/*
 * Collects the raw bytes of a mesh's vertex streams and index buffer, reading the CPU copy when
 * the mesh is readable and its GPU buffers otherwise. On Direct3D 11, GPU reads finish at once
 * from the native pointer; on other devices they are queued as asynchronous readbacks, and Poll
 * must be called until it returns true before Streams and Indices are complete. Stream key -1
 * stands for the index buffer throughout. Dispose waits out unfinished readbacks and releases
 * their buffers, and the constructor calls it itself before rethrowing any failure.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace Viewfinder;

// One readable buffer per course. Metadata comes from managed accessors before
// this is created, so native failures never fall back and duplicate work.
internal sealed class MeshBuffers : IDisposable
{
    /// <summary>
    /// An asynchronous readback in flight; it keeps its GraphicsBuffer until Dispose and is flagged
    /// Copied once Poll has taken its bytes.
    /// </summary>
    sealed class Readback
    {
        public GraphicsBuffer Buffer = null!;
        public AsyncGPUReadbackRequest Request;
        public int Stream, Length;
        public bool Copied;
    }

    /// <summary>
    /// Vertex bytes keyed by stream index; each stream must be added only once, because a second
    /// Add for the same key throws.
    /// </summary>
    public Dictionary<int, byte[]> Streams { get; } = new();
    public byte[] Indices { get; private set; } = Array.Empty<byte>();
    bool usedGpu;
    public bool UsedGpu => usedGpu;
    readonly List<Readback> pending = new();
    /// <summary>
    /// Start time for the 10-second readback timeout in Poll, taken when the object is created.
    /// </summary>
    readonly long started = Environment.TickCount64;

    public MeshBuffers(Mesh mesh, bool vertices)
    {
        // Meshes with no vertices or more than 750,000 are refused before any buffer is touched.
        if (mesh.vertexCount <= 0 || mesh.vertexCount > 750_000)
            throw new InvalidDataException("Mesh exceeds the vertex budget.");
        try
        {
            if (vertices)
            {
                // A set, because several attributes can share one stream, and reading that stream
                // twice would add the same key twice.
                var referenced = new HashSet<int>();
                foreach (var attribute in new[] {
                    VertexAttribute.Position, VertexAttribute.Normal,
                    VertexAttribute.TexCoord0, VertexAttribute.TexCoord1,
                    VertexAttribute.Color })
                    if (mesh.HasVertexAttribute(attribute))
                        referenced.Add(mesh.GetVertexAttributeStream(attribute));
                // A mesh left read/write enabled skips the GPU staging copy.
                foreach (var stream in referenced)
                {
                    // A readable mesh whose CPU data comes back empty still falls through to the
                    // GPU buffer.
                    var bytes = mesh.isReadable ? ReadCpu(mesh, stream) : null;
                    if (bytes != null) Streams.Add(stream, bytes);
                    else Request(mesh.GetVertexBuffer(stream), stream, 64 * 1024 * 1024);
                }
            }

            var indices = mesh.isReadable ? ReadCpu(mesh, -1) : null;
            if (indices != null) Indices = indices;
            else Request(mesh.GetIndexBuffer(), -1, 24 * 1024 * 1024);
        }
        catch
        {
            // Releases any GPU buffers already queued before the exception propagates.
            Dispose();
            throw;
        }
    }

    static byte[]? ReadCpu(Mesh mesh, int stream)
    {
        using var data = new Mesh.MeshDataArray(mesh, false);
        var part = data[0];
        // A negative stream selects the index data; the size is checked against 64 MiB before the
        // int cast.
        var size = stream < 0 ? Mesh.MeshData.GetIndexDataSize(part.m_Ptr) :
            Mesh.MeshData.GetVertexDataSize(part.m_Ptr, stream);
        var pointer = stream < 0 ? Mesh.MeshData.GetIndexDataPtr(part.m_Ptr) :
            Mesh.MeshData.GetVertexDataPtr(part.m_Ptr, stream);
        // Null tells the caller to try the GPU buffer instead.
        if (pointer == IntPtr.Zero || size == 0) return null;
        if (size > 64UL * 1024 * 1024) throw new InvalidDataException("Mesh buffer exceeds the capture budget.");
        var bytes = new byte[(int)size];
        System.Runtime.InteropServices.Marshal.Copy(pointer, bytes, 0, bytes.Length);
        return bytes;
    }

    void Request(GraphicsBuffer buffer, int stream, int limit)
    {
        try
        {
            // Computed as long so count × stride cannot overflow before the limit check; the limit
            // is 64 MiB for vertex streams and 24 MiB for indices.
            long size = (long)buffer.count * buffer.stride;
            if (size <= 0 || size > limit) throw new InvalidDataException("GPU mesh buffer exceeds the capture budget.");

            // On Direct3D 11 the buffer is read straight from its native pointer.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D11)
            {
                // This path is synchronous, so the buffer is released at once and nothing is
                // queued.
                var bytes = NativeBuffer.Read(buffer.GetNativeBufferPtr(), (int)size);
                if (stream < 0) this.Indices = bytes;
                else Streams.Add(stream, bytes);
                usedGpu = true;
                buffer.Dispose();
                return;
            }

            if (!SystemInfo.supportsAsyncGPUReadback)
                throw new NotSupportedException("GPU mesh readback is unavailable on this graphics device.");
            // The buffer stays in pending with its request and is released only in Dispose.
            var request = AsyncGPUReadback.Request(buffer, (int)size, 0, null);
            pending.Add(new Readback { Buffer = buffer, Request = request, Stream = stream, Length = (int)size });
            usedGpu = true;
        }
        catch
        {
            // Any failure here releases the buffer that the caller handed over.
            buffer.Dispose();
            throw;
        }
    }

    public bool Poll()
    {
        // Returns true only when every queued readback has been copied; with nothing queued, it
        // returns true at once.
        bool done = true;
        foreach (var readback in pending)
        {
            if (readback.Copied) continue;
            if (!readback.Request.done) { done = false; continue; }
            // Errors and short results throw instead of leaving a stream missing.
            if (readback.Request.hasError) throw new IOException("GPU mesh readback failed.");
            var data = readback.Request.GetDataRaw(0);
            if (data == IntPtr.Zero || readback.Request.layerDataSize < readback.Length)
                throw new InvalidDataException("GPU mesh readback returned incomplete data.");
            var bytes = new byte[readback.Length];
            System.Runtime.InteropServices.Marshal.Copy(data, bytes, 0, bytes.Length);
            if (readback.Stream < 0) Indices = bytes;
            else Streams.Add(readback.Stream, bytes);
            readback.Copied = true;
        }
        // Measured from construction, so the limit covers the whole wait, not a single call.
        if (!done && Environment.TickCount64 - started > 10_000)
            throw new TimeoutException("GPU mesh readback timed out.");
        return done;
    }

    public void Dispose()
    {
        foreach (var readback in pending)
        {
            try
            {
                try
                {
                    // Waiting first avoids releasing a buffer while its readback is still in
                    // flight; each buffer is released even if the wait throws, and any failure is
                    // only logged, so the remaining buffers are still released.
                    if (!readback.Copied && !readback.Request.done)
                        readback.Request.WaitForCompletion();
                }
                finally { readback.Buffer.Dispose(); }
            }
            catch (Exception exception) { MelonLogger.Warning("[Viewfinder] Buffer cleanup: " + exception.Message); }
        }
        // Clearing the list makes a second Dispose do nothing.
        pending.Clear();
    }
}
