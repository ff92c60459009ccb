// Stand-in for UnityEngine's Mesh, its read-only MeshData, GPU buffers and AsyncGPUReadback. A mesh keeps one interleaved
// Float32 vertex stream (position, normal, colour, uv0, uv1, as far as set) and one index buffer of all submeshes.
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1 }
    public enum VertexAttributeFormat { Float32 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex;
        public MeshTopology topology;
    }

    public struct AsyncGPUReadbackRequest
    {
        internal GraphicsBuffer.Readback state;
        public bool done => state.data != IntPtr.Zero;
        /// <summary>
        /// Always false here, while Unity sets it when a readback fails.
        /// </summary>
        public bool hasError => false;
        public int layerDataSize => state.size;
        public IntPtr GetDataRaw(int layer) => state.data;
        public void WaitForCompletion() => state.Complete();
    }

    public static class AsyncGPUReadback
    {
        private static readonly List<GraphicsBuffer.Readback> pending = new();

        /// <summary>
        /// The callback is ignored, and the request completes only at EndOfFrame. Unity calls the
        /// callback when the data arrives, which can be some frames later.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer buffer, int size, int offset, Action<AsyncGPUReadbackRequest> callback)
        {
            var state = new GraphicsBuffer.Readback(buffer, size, offset);
            buffer.readbacks.Add(state);
            pending.Add(state);
            return new AsyncGPUReadbackRequest { state = state };
        }

        // The end of the frame: every request made so far is served.
        internal static void EndOfFrame()
        {
            foreach (var state in pending) state.Complete();
            pending.Clear();
        }
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Lines = 3 }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed at Vulkan here, while Unity reports the device the game runs on.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
        /// <summary>
        /// Always true here, while Unity's value depends on the graphics device.
        /// </summary>
        public static bool supportsAsyncGPUReadback => true;
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        internal sealed class Readback
        {
            private readonly GraphicsBuffer buffer;
            private readonly int offset;
            internal readonly int size;
            internal IntPtr data;
            internal Readback(GraphicsBuffer buffer, int size, int offset) => (this.buffer, this.size, this.offset) = (buffer, size, offset);
            internal void Complete()
            {
                if (data != IntPtr.Zero) return;
                data = Marshal.AllocHGlobal(size);
                Marshal.Copy(buffer.bytes, offset, data, size);
            }
            internal void Free() { if (data != IntPtr.Zero) Marshal.FreeHGlobal(data); }
        }

        private readonly byte[] bytes;
        internal readonly List<Readback> readbacks = new();
        internal GraphicsBuffer(byte[] bytes, int count, int stride) => (this.bytes, this.count, this.stride) = (bytes, count, stride);
        public int count { get; }
        public int stride { get; }
        // No native graphics device here.
        public IntPtr GetNativeBufferPtr() => IntPtr.Zero;
        public void Dispose() { foreach (var readback in readbacks) readback.Free(); readbacks.Clear(); }
    }

    public sealed class Mesh : Object
    {
        private static readonly int[] dimensions = { 3, 3, 4, 4, 2, 2 };
        private Vector3[] positions = Array.Empty<Vector3>(), normalArray;
        private Color[] colorArray;
        private Vector2[] uvArray, uv2Array;
        private List<int[]> parts = new() { Array.Empty<int>() };

        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => positions.Length;
        public Vector3[] vertices { get => Read(positions); set => positions = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => Read(normalArray); set => normalArray = (Vector3[])value.Clone(); }
        public Color[] colors { get => Read(colorArray); set => colorArray = (Color[])value.Clone(); }
        public Vector2[] uv { get => Read(uvArray); set => uvArray = (Vector2[])value.Clone(); }
        public Vector2[] uv2 { get => Read(uv2Array); set => uv2Array = (Vector2[])value.Clone(); }
        public int[] triangles { get => GetTriangles(0); set { subMeshCount = 1; SetTriangles(value, 0); } }

        public int subMeshCount
        {
            get => parts.Count;
            set => parts = Enumerable.Range(0, value).Select(i => i < parts.Count ? parts[i] : Array.Empty<int>()).ToList();
        }

        /// <summary>
        /// An unreadable mesh throws here. Unity instead logs an error and returns an empty array
        /// when vertex or index data is read from a non-readable mesh.
        /// </summary>
        private T[] Read<T>(T[] values) => isReadable
            ? (T[])(values ?? Array.Empty<T>()).Clone()
            : throw new InvalidOperationException($"Mesh '{name}' is not readable.");

        public int[] GetTriangles(int submesh) => Read(parts[submesh]);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (triangles.Any(index => index < 0 || index >= vertexCount))
                throw new ArgumentException("Mesh indices are out of range.");
            parts[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (positions.Length == 0) { bounds = default; return; }
            var box = new Bounds(positions[0], Vector3.zero);
            foreach (var point in positions) box.Encapsulate(point);
            bounds = box;
        }

        // Tangents only feed lighting, and nothing renders here.
        public void RecalculateTangents() { }
        public void UploadMeshData(bool markNoLongerReadable) => isReadable &= !markNoLongerReadable;

        private Array Channel(VertexAttribute attribute) => attribute switch
        {
            VertexAttribute.Position => positions,
            VertexAttribute.Normal => normalArray,
            VertexAttribute.Color => colorArray,
            VertexAttribute.TexCoord0 => uvArray,
            VertexAttribute.TexCoord1 => uv2Array,
            _ => null,
        };

        public bool HasVertexAttribute(VertexAttribute attribute) => Channel(attribute)?.Length > 0 && Channel(attribute).Length == vertexCount;
        public int GetVertexAttributeStream(VertexAttribute attribute) => HasVertexAttribute(attribute) ? 0 : -1;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attribute) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute attribute) => HasVertexAttribute(attribute) ? dimensions[(int)attribute] : 0;
        public int GetVertexAttributeOffset(VertexAttribute attribute) => !HasVertexAttribute(attribute) ? -1 :
            Enum.GetValues<VertexAttribute>().TakeWhile(a => a != attribute).Sum(GetVertexAttributeDimension) * 4;
        public int GetVertexBufferStride(int stream) => stream == 0 ? Enum.GetValues<VertexAttribute>().Sum(GetVertexAttributeDimension) * 4 : 0;

        public SubMeshDescriptor GetSubMesh(int index) => new()
        {
            indexStart = parts.Take(index).Sum(part => part.Length),
            indexCount = parts[index].Length,
            topology = MeshTopology.Triangles,
        };

        private byte[] VertexBytes()
        {
            var floats = new List<float>();
            for (int vertex = 0; vertex < vertexCount; vertex++)
                foreach (var attribute in Enum.GetValues<VertexAttribute>().Where(HasVertexAttribute))
                    floats.AddRange(Channel(attribute).GetValue(vertex) switch
                    {
                        Vector3 v => new[] { v.x, v.y, v.z },
                        Color c => new[] { c.r, c.g, c.b, c.a },
                        Vector2 v => new[] { v.x, v.y },
                        _ => throw new InvalidOperationException(),
                    });
            return MemoryMarshal.AsBytes(floats.ToArray().AsSpan()).ToArray();
        }

        private byte[] IndexBytes()
        {
            var all = parts.SelectMany(part => part).ToArray();
            return indexFormat == IndexFormat.UInt16
                ? MemoryMarshal.AsBytes(all.Select(index => (ushort)index).ToArray().AsSpan()).ToArray()
                : MemoryMarshal.AsBytes(all.AsSpan()).ToArray();
        }

        public GraphicsBuffer GetVertexBuffer(int stream) => new(VertexBytes(), vertexCount, GetVertexBufferStride(stream));
        public GraphicsBuffer GetIndexBuffer() =>
            new(IndexBytes(), parts.Sum(part => part.Length), indexFormat == IndexFormat.UInt16 ? 2 : 4);

        // A new object with an instance ID of its own; the arrays are never changed in place, so they are shared.
        internal override Object Copy() => new Mesh
        {
            name = name, positions = positions, normalArray = normalArray, colorArray = colorArray, uvArray = uvArray, uv2Array = uv2Array,
            parts = parts.ToList(), indexFormat = indexFormat, isReadable = isReadable, bounds = bounds,
        };

        public struct MeshData
        {
            public IntPtr m_Ptr;
            private static Snapshot Of(IntPtr pointer) => (Snapshot)GCHandle.FromIntPtr(pointer).Target;
            public static ulong GetIndexDataSize(IntPtr pointer) => (ulong)Of(pointer).Index.Length;
            public static ulong GetVertexDataSize(IntPtr pointer, int stream) => stream == 0 ? (ulong)Of(pointer).Vertex.Length : 0;
            public static IntPtr GetIndexDataPtr(IntPtr pointer) => Of(pointer).Pin(Of(pointer).Index);
            public static IntPtr GetVertexDataPtr(IntPtr pointer, int stream) => stream == 0 ? Of(pointer).Pin(Of(pointer).Vertex) : IntPtr.Zero;
        }

        private sealed record Snapshot(byte[] Vertex, byte[] Index)
        {
            public readonly List<GCHandle> Handles = new();
            public IntPtr Pin(byte[] bytes)
            {
                var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                Handles.Add(handle);
                return handle.AddrOfPinnedObject();
            }
        }

        // The read-only snapshot of one mesh's buffers, pinned until disposed.
        public struct MeshDataArray : IDisposable
        {
            private readonly GCHandle handle;
            public MeshDataArray(Mesh mesh, bool checkReadWrite)
            {
                if (checkReadWrite && !mesh.isReadable) throw new InvalidOperationException("Mesh is not readable.");
                handle = GCHandle.Alloc(new Snapshot(mesh.VertexBytes(), mesh.IndexBytes()));
            }
            public MeshData this[int index] => new() { m_Ptr = GCHandle.ToIntPtr(handle) };
            public void Dispose()
            {
                if (!handle.IsAllocated) return;
                foreach (var pinned in ((Snapshot)handle.Target).Handles) pinned.Free();
                handle.Free();
            }
        }
    }
}
