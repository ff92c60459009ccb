/*
 * Converts a Unity mesh and its captured raw vertex-stream and index bytes into photo-space Vertex
 * values and one triangle index list per requested submesh. The constructor describes each
 * attribute as a Channel (stream bytes, stride, offset, format, dimension) and reads every vertex
 * through it. Positions are transformed by toPhoto and normals by its inverse transpose. Indices
 * are then decoded as 16- or 32-bit values. A supplied cached vertex array skips vertex decoding,
 * but indices are always rebuilt.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace Viewfinder
{
    // Reads Unity's captured vertex and index buffers and maps each xyzw/rgba/uv channel format into Vertex.
    internal sealed class MeshReader
    {
        /// <summary>
        /// One attribute's view into one captured stream; empty Bytes marks an attribute the mesh
        /// lacks.
        /// </summary>
        private readonly record struct Channel(byte[] Bytes, int Stride, int Offset, int Format, int Dimension)
        {
            /// <summary>
            /// Components beyond Dimension come from fallback; e.g. a two-component uv at stride
            /// 24, offset 16 and index 3 starts reading at byte 88, and Z and W come from fallback.
            /// </summary>
            public Vector4 Get(int index, Vector4 fallback)
            {
                if (Bytes.Length == 0) return fallback;
                // checked makes a huge index times stride throw instead of wrapping to a small,
                // valid-looking offset.
                int number=checked(index*Stride+Offset), size=BufferValue.Size(Format);
                // The bound covers every component of the vertex before any read happens.
                if(number<0||number+size*Dimension>Bytes.Length)throw new InvalidDataException("Vertex buffer is shorter than its layout.");
                float X=BufferValue.Read(Bytes,number,Format),Y=Dimension>1?BufferValue.Read(Bytes,number+size,Format):fallback.Y,Z=Dimension>2?BufferValue.Read(Bytes,number+size*2,Format):fallback.Z,W=Dimension>3?BufferValue.Read(Bytes,number+size*3,Format):fallback.W;
                return new Vector4(X,Y,Z,W);
            }
        }
        public Vertex[] Vertices { get; }
        public int[][] Indices { get; }
        public MeshReader(Mesh mesh,MeshBuffers buffers,Matrix4x4 toPhoto,int firstPart=0,int partCount=-1,Vertex[]? cached=null)
        {
            int count=mesh.vertexCount;
            if(count<=0||count>750000)throw new InvalidDataException("Mesh exceeds the vertex budget.");
            // An absent attribute gives an empty Channel so reads fall back; a present attribute
            // whose stream was not captured throws.
            Channel Get(VertexAttribute attribute)=>!mesh.HasVertexAttribute(attribute) ? new(Array.Empty<byte>(),0,0,0,0) : new(buffers.Streams.TryGetValue(mesh.GetVertexAttributeStream(attribute),out byte[]? value)?value:throw new InvalidDataException("Mesh vertex stream was not captured."),mesh.GetVertexBufferStride(mesh.GetVertexAttributeStream(attribute)),mesh.GetVertexAttributeOffset(attribute),(int)mesh.GetVertexAttributeFormat(attribute),mesh.GetVertexAttributeDimension(attribute));
            if(cached!=null)Vertices=cached;
            else
            {
                Channel positions=Get(VertexAttribute.Position),normals=Get(VertexAttribute.Normal),uvs=Get(VertexAttribute.TexCoord0),uvs2=Get(VertexAttribute.TexCoord1),colors=Get(VertexAttribute.Color);
                // The inverse transpose keeps normals perpendicular to surfaces under non-uniform
                // scale.
                System.Numerics.Matrix4x4 pointMatrix=ToNumerics(toPhoto),normalMatrix=ToNumerics(toPhoto.inverse.transpose);
                Vertices=new Vertex[count];
                for(int vertex=0;vertex<count;vertex++)
                {
                    Vector4 p=positions.Get(vertex,Vector4.Zero),n=normals.Get(vertex,new Vector4(0f,1f,0f,0f)),uv=uvs.Get(vertex,Vector4.Zero),uv2=uvs2.Get(vertex,Vector4.Zero);
                    Vector3 position=Vector3.Transform(new Vector3(p.X,p.Y,p.Z),pointMatrix),normal=Vector3.TransformNormal(new Vector3(n.X,n.Y,n.Z),normalMatrix);
                    // Near-zero normals would normalize to NaN, so they become +Y.
                    normal=normal.LengthSquared()>1e-12f?Vector3.Normalize(normal):Vector3.UnitY;
                    // Checked after transforming, so a matrix that yields non-finite results is
                    // rejected too.
                    if(!float.IsFinite(position.X)||!float.IsFinite(position.Y)||!float.IsFinite(position.Z))throw new InvalidDataException("Mesh contains invalid vertex positions.");
                    Vertices[vertex]=new Vertex(position,normal,new Vector2(uv.X,uv.Y),colors.Get(vertex,Vector4.One),new Vector2(uv2.X,uv2.Y));
                }
            }

            byte[] indices=buffers.Indices;
            // A negative determinant means toPhoto mirrors geometry, which reverses triangle
            // winding.
            int stride=mesh.indexFormat==IndexFormat.UInt16?2:4;bool mirrored=toPhoto.determinant<0;
            // A negative partCount means every submesh from firstPart onward.
            if(partCount<0)partCount=mesh.subMeshCount-firstPart;
            // The long sum keeps a large firstPart plus partCount from overflowing past the check.
            if(firstPart<0||partCount<=0||(long)firstPart+partCount>mesh.subMeshCount)throw new InvalidDataException("Renderer submesh range is invalid.");
            Indices=new int[partCount][];
            for(int part=0;part<Indices.Length;part++)
            {
                SubMeshDescriptor sub=mesh.GetSubMesh(firstPart+part);
                // Non-triangle submeshes get an empty list so Indices stays aligned with the
                // submesh range.
                if(sub.topology!=MeshTopology.Triangles){Indices[part]=Array.Empty<int>();continue;}
                if(sub.indexStart<0||sub.indexCount<0||sub.indexCount%3!=0||((long)sub.indexStart+sub.indexCount)*stride>indices.Length)throw new InvalidDataException("Mesh indices exceed the buffer.");
                int[] local=new int[sub.indexCount];
                for(int index=0;index<local.Length;index++)
                {
                    // baseVertex is added after decoding; e.g. raw 5 with baseVertex 100 becomes
                    // 105, which must be below count.
                    int offset=(sub.indexStart+index)*stride;long raw=stride==2?BitConverter.ToUInt16(indices,offset):BitConverter.ToUInt32(indices,offset);raw+=sub.baseVertex;
                    if(raw<0||raw>=count)throw new InvalidDataException("Mesh contains an invalid index.");local[index]=(int)raw;
                }
                if(mirrored)
                {
                    // Swapping each triangle's second and third index restores the winding lost to
                    // mirroring.
                    for(int triangle=0;triangle<local.Length;triangle+=3)(local[triangle+1],local[triangle+2])=(local[triangle+2],local[triangle+1]);
                }
                Indices[part]=local;
            }
        }

        /// <summary>
        /// Passing Unity's entries transposed lets System.Numerics row-vector transforms match
        /// Unity's column-vector convention, with translation landing in M41 to M43.
        /// </summary>
        internal static System.Numerics.Matrix4x4 ToNumerics(Matrix4x4 m)=>new(m.m00,m.m10,m.m20,m.m30,m.m01,m.m11,m.m21,m.m31,m.m02,m.m12,m.m22,m.m32,m.m03,m.m13,m.m23,m.m33);
        internal static Vector3 ToNumerics(UnityEngine.Vector3 v)=>new(v.x,v.y,v.z);
    }
}
