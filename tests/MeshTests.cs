/*
 * Checks how mesh data is read. It covers decoding single vertex values in several buffer formats,
 * reading a mesh through MeshBuffers and MeshReader, and the capture quality rule. The mesh test
 * reads one two-submesh mesh twice, once while it is CPU-readable and once after its data is
 * released. Both reads must give the same vertices and indices.
 */
using Il2CppSLZ.Bonelab;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Viewfinder.Tests;

public sealed class MeshTests
{
    [Fact]
    public void BufferValuesAreReadInTheirFormats()
    {
        // Prefixes two filler bytes so each read starts at offset 2.
        byte[] Bytes(params byte[] tail) => new byte[] { 0xEE, 0xEE }.Concat(tail).ToArray();
        // Format codes 0, 1, 2 and 5 read a 32-bit float, a half float, a normalized unsigned byte
        // and a normalized signed 16-bit value. Their sizes are 4, 2, 1 and 2 bytes, and code 12
        // is rejected.
        Assert.Equal(1.5f, BufferValue.Read(Bytes(BitConverter.GetBytes(1.5f)), 2, 0));
        Assert.Equal(0.5f, BufferValue.Read(Bytes(0x00, 0x38), 2, 1));
        Assert.Equal(1f, BufferValue.Read(Bytes(255), 2, 2));
        Assert.Equal(-1f, BufferValue.Read(Bytes(BitConverter.GetBytes((short)-32768)), 2, 5));
        Assert.Equal(new[] { 4, 2, 1, 2 }, new[] { 0, 1, 2, 5 }.Select(BufferValue.Size));
        Assert.Throws<NotSupportedException>(() => BufferValue.Read(new byte[8], 0, 12));
        Assert.Throws<NotSupportedException>(() => BufferValue.Size(12));
    }

    [Fact]
    public void MeshesReadTheSameFromTheCpuAndTheGpu()
    {
        var points = new[] { new Vector3(0, 0, 0), new(1, 0, 0), new(0, 1, 0), new(0, 0, 1) };
        var mesh = new Mesh { vertices = points, normals = Enumerable.Repeat(Vector3.up, 4).ToArray(), uv = new Vector2[4], subMeshCount = 2 };
        mesh.SetTriangles(new[] { 0, 1, 2 }, 0);
        mesh.SetTriangles(new[] { 0, 2, 3, 1, 2, 3 }, 1);
        // The transform translates, turns 90° about Y and doubles the size, so positions must come
        // back already in photo space.
        var matrix = Matrix4x4.TRS(new Vector3(1, 2, 3), Quaternion.Euler(0, 90, 0), new Vector3(2, 2, 2));
        // A GPU read is not ready on the first Poll and needs one frame for the readback. A CPU
        // read is ready at once.
        MeshReader Read(Matrix4x4 toPhoto, bool gpu)
        {
            using var buffers = new MeshBuffers(mesh, true);
            if (gpu)
            {
                Assert.False(buffers.Poll());
                Game.Frame();
            }
            Assert.True(buffers.Poll());
            Assert.Equal(gpu, buffers.UsedGpu);
            return new MeshReader(mesh, buffers, toPhoto);
        }
        var cpu = Read(matrix, false);
        Assert.Equal(points.Select(p => MeshReader.ToNumerics(matrix.MultiplyPoint3x4(p))), cpu.Vertices.Select(v => v.Position));
        Assert.Equal(new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3, 1, 2, 3 } }, cpu.Indices);
        // Mirroring on X reverses winding, so the first triangle comes back as 0, 2, 1.
        Assert.Equal(new[] { 0, 2, 1 }, Read(Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(-1, 1, 1)), false).Indices[0]);
        // Marking the mesh no longer readable forces the second read onto the GPU path.
        mesh.UploadMeshData(true);
        var gpu = Read(matrix, true);
        Assert.Equal(cpu.Vertices, gpu.Vertices);
        Assert.Equal(cpu.Indices, gpu.Indices);
    }

    /// <summary>
    /// Zero surfaces is unusable. With three surfaces, up to three failures pass but four do not.
    /// </summary>
    [Theory]
    [InlineData(0, 0, false)]
    [InlineData(3, 0, true)]
    [InlineData(3, 3, true)]
    [InlineData(3, 4, false)]
    public void CaptureQualityNeedsSurfacesAndFewFailures(int surfaces, int failed, bool usable) =>
        Assert.Equal(usable, CaptureQuality.IsUsable(surfaces, failed));
}
