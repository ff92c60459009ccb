/*
 * Saves and loads a photographed scene as a zip archive: a binary "scene.bin" entry holding the
 * name, tilt, anchor, bodies and mesh parts, followed by "photo.png" and numbered texture PNGs
 * stored uncompressed. Write checks counts and an estimated size, then writes to a temporary file
 * that is moved into place only once it finishes within budget. Read must consume fields in
 * exactly the order Write emits them, and it re-validates counts, floats, indices and images as it
 * goes. ReadName reuses the same header parsing to fetch only the name.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace Viewfinder;

/// <summary>
/// In-memory form of a saved photo; Write serialises an instance and Read fills a fresh one.
/// </summary>
internal sealed class PhotoData
{
  public string Name = "Photo";
  public Quaternion Tilt = Quaternion.Identity;
  public float Anchor = 3f;
  public byte[] Image = Array.Empty<byte>();
  public readonly List<byte[]> Textures = new();
  /// <summary>
  /// Keyed by body id. Read rejects id 0 because a part with BodyId 0 is accepted without any body
  /// lookup.
  /// </summary>
  public readonly Dictionary<int, Body> Bodies = new();
  public readonly List<Part> Parts = new();

  internal sealed record Body(Vector3 Center, float Mass, float Drag, float AngularDrag);
  internal sealed record Surface(int Texture, Vector4 Color, Vector4 Tiling, bool Projected, Vector3 Offset, int Wrap);
  /// <summary>
  /// Indices holds one index array per submesh, and Materials must have the same length so that
  /// each submesh gets one surface.
  /// </summary>
  internal sealed record Part(Vertex[] Vertices, int[][] Indices, Surface[] Materials, int BodyId);
}

internal static class PhotoArchive
{
  /// <summary>
  /// MaxBytes (256 MiB) bounds the estimated size, the finished file and the total uncompressed
  /// size on read; MaxImage (12 MiB) bounds each PNG entry.
  /// </summary>
  const int Magic = 0x56465048, MaxBytes = 256 << 20, MaxImage = 12 << 20;

  public static void Write(string path, PhotoData data, CancellationToken cancel = default)
  {
    cancel.ThrowIfCancellationRequested();
    // These limits match the counts Read accepts through Count: bodies up to 192, textures and
    // parts up to 256, and at least one part.
    if (data.Parts.Count == 0 || data.Parts.Count > 256 || data.Bodies.Count > 192 || data.Textures.Count > 256)
      throw new InvalidDataException("Photo exceeds the scene budget.");
    // The estimate starts with the photo bytes plus 16 KiB for the header and zip overhead.
    long vertices = 0, indices = 0, estimated = data.Image.Length + (16L << 10);
    foreach (var part in data.Parts)
    {
      vertices += part.Vertices.Length;
      indices += part.Indices.Sum(array => (long)array.Length);
      if (part.Indices.Length == 0 || part.Indices.Length > 128 || part.Materials.Length != part.Indices.Length)
        throw new InvalidDataException("Photo has an invalid material count.");
      // Each material takes 53 bytes in the stream (int, two Vector4, bool, Vector3, int), so
      // allowing 64 per material plus 32 per part rounds the cost up.
      estimated += part.Materials.Length * 64L + 32;
    }
    // The 56 bytes per vertex are its five fields written as 3+3+2+4+2 = 14 floats of 4 bytes
    // each; for example, 1000 vertices and 3000 indices add 56000 + 12000 bytes.
    estimated += vertices * 56 + indices * 4 + data.Textures.Sum(texture => (long)texture.Length);
    if (vertices > 350000 || indices > 350000 || estimated > MaxBytes)
      throw new InvalidDataException("Photo exceeds the archive budget.");
    // Writing to a sibling .tmp file means a half-written archive never appears at path.
    string temp = path + ".tmp";
    try
    {
      using (FileStream file = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
      using (ZipArchive zip = new(file, ZipArchiveMode.Create))
      {
        // This writer is disposed before the images are added because a ZipArchive in Create mode
        // allows only one entry to be open for writing at a time.
        using (BinaryWriter writer = new(zip.CreateEntry("scene.bin", CompressionLevel.Fastest).Open(), System.Text.Encoding.UTF8))
        {
          writer.Write(Magic);
          writer.Write(1);
          byte[] name = System.Text.Encoding.UTF8.GetBytes(data.Name);
          if (name.Length > 192) throw new InvalidDataException("Photo name is too long.");
          writer.Write(name.Length); writer.Write(name);
          // The quaternion is stored as four floats in X, Y, Z, W order, which is the order Read4
          // reads them back in Read.
          Write(writer, new Vector4(data.Tilt.X, data.Tilt.Y, data.Tilt.Z, data.Tilt.W));
          writer.Write(data.Anchor);
          writer.Write(data.Bodies.Count);
          foreach (var pair in data.Bodies)
          {
            writer.Write(pair.Key);
            Write(writer, pair.Value.Center);
            writer.Write(pair.Value.Mass);
            writer.Write(pair.Value.Drag);
            writer.Write(pair.Value.AngularDrag);
          }
          writer.Write(data.Textures.Count); writer.Write(data.Parts.Count);
          foreach (var part in data.Parts)
          {
            cancel.ThrowIfCancellationRequested();
            writer.Write(part.BodyId); writer.Write(part.Vertices.Length);
            foreach (var vertex in part.Vertices) { Write(writer, vertex.Position); Write(writer, vertex.Normal); Write(writer, vertex.UV); Write(writer, vertex.Color); Write(writer, vertex.LightUV); }
            writer.Write(part.Indices.Length);
            foreach (var submesh in part.Indices) { writer.Write(submesh.Length); foreach (int index in submesh) writer.Write(index); }
            writer.Write(part.Materials.Length);
            foreach (var material in part.Materials)
            {
              writer.Write(material.Texture); Write(writer, material.Color); Write(writer, material.Tiling); writer.Write(material.Projected);
              Write(writer, material.Offset); writer.Write(material.Wrap);
            }
          }
        }
        AddImage(zip, "photo.png", data.Image);
        for (int i = 0; i < data.Textures.Count; i++) { cancel.ThrowIfCancellationRequested(); AddImage(zip, $"textures/{i}.png", data.Textures[i]); }
      }
      // By this point the zip has been disposed, so the file length includes the finished archive
      // and its central directory.
      cancel.ThrowIfCancellationRequested();
      var info = new FileInfo(temp);
      if (info.Length > MaxBytes) throw new InvalidDataException("Photo exceeds the file budget.");
      // After a successful move the temp file no longer exists, so the finally block deletes it
      // only when an earlier step threw.
      File.Move(temp, path);
    }
    finally { if (File.Exists(temp)) File.Delete(temp); }
  }

  /// <summary>
  /// Opens the archive and parses only the magic, the version and the name, without reading the
  /// rest of the scene.
  /// </summary>
  public static string ReadName(string path)
  {
    using ZipArchive zip = Open(path);
    using BinaryReader reader = Reader(zip);
    return Header(reader);
  }

  public static PhotoData Read(string path, CancellationToken cancel = default)
  {
    using ZipArchive zip = Open(path);
    using BinaryReader reader = Reader(zip);
    PhotoData data = new() { Name = Header(reader) };
    var quaternion = Read4(reader);
    // A squared length between 0.5 and 1.5 is accepted and then normalised; for example, (0, 0, 0,
    // 1.1) has a squared length of 1.21 and becomes the identity.
    if (quaternion.LengthSquared() < .5f || quaternion.LengthSquared() > 1.5f) throw new InvalidDataException("Invalid photo rotation.");
    data.Tilt = Quaternion.Normalize(new Quaternion(quaternion.X, quaternion.Y, quaternion.Z, quaternion.W));
    data.Anchor = Number(reader);
    if (data.Anchor < .1f || data.Anchor > 100f) throw new InvalidDataException("Invalid photo distance.");
    // Bodies are read before parts so that each part's BodyId can be checked against them; TryAdd
    // rejects duplicate ids.
    int bodies = Count(reader, 192);
    for (int i = 0; i < bodies; i++)
    {
      int id = reader.ReadInt32();
      PhotoData.Body body = new(Read3(reader), Number(reader), Number(reader), Number(reader));
      if (id == 0 || body.Mass <= 0 || body.Mass > 1000 || body.Drag < 0 || body.AngularDrag < 0 || !data.Bodies.TryAdd(id, body))
        throw new InvalidDataException("Invalid saved prop.");
    }
    int textures = Count(reader, 256), parts = Count(reader, 256);
    // Only the texture count is needed while reading materials, so the texture PNG entries are
    // loaded after all the parts.
    if (parts == 0) throw new InvalidDataException("The saved photo has no geometry.");
    int totalVertices = 0, totalIndices = 0;
    for (int p = 0; p < parts; p++)
    {
      cancel.ThrowIfCancellationRequested();
      int bodyId = reader.ReadInt32();
      if (bodyId != 0 && !data.Bodies.ContainsKey(bodyId)) throw new InvalidDataException("A saved prop is missing its body.");
      // Both the per-part count and the running total are capped at 350000, matching the vertex
      // budget in Write.
      int vertexCount = Count(reader, 350000); totalVertices += vertexCount;
      if (totalVertices > 350000) throw new InvalidDataException("Saved geometry exceeds the vertex budget.");
      Vertex[] vertices = new Vertex[vertexCount];
      for (int i = 0; i < vertexCount; i++) vertices[i] = new(Read3(reader), Read3(reader), Read2(reader), Read4(reader), Read2(reader));
      int submeshes = Count(reader, 128);
      if (submeshes == 0) throw new InvalidDataException("A saved surface has no submeshes.");
      var indices = new int[submeshes][];
      for (int s = 0; s < indices.Length; s++)
      {
        int indexCount = Count(reader, 350000); totalIndices += indexCount;
        // Each submesh must hold whole triangles: 6 indices pass and 7 fail.
        if (indexCount % 3 != 0 || totalIndices > 350000) throw new InvalidDataException("Saved geometry exceeds the triangle budget.");
        indices[s] = new int[indexCount];
        for (int i = 0; i < indexCount; i++)
        {
          int index = reader.ReadInt32();
          // Indices are local to their part, so they are checked against this part's vertex count
          // rather than the total.
          if (index < 0 || index >= vertexCount) throw new InvalidDataException("Invalid saved mesh index.");
          indices[s][i] = index;
        }
      }
      int materialCount = Count(reader, 128);
      if (materialCount != indices.Length) throw new InvalidDataException("Saved material count is invalid.");
      var materials = new PhotoData.Surface[materialCount];
      for (int m = 0; m < materials.Length; m++)
      {
        int texture = reader.ReadInt32();
        // Accepted values run from -1 to textures - 1; with 2 textures, that means -1, 0 and 1.
        if (texture < -1 || texture >= textures) throw new InvalidDataException("Invalid saved texture index.");
        // C# evaluates arguments left to right, which keeps these reads in the same order Write
        // used; Wrap must be between 0 and 3.
        materials[m] = new(texture, Read4(reader), Read4(reader), reader.ReadBoolean(), Read3(reader), Count(reader, 3));
      }
      data.Parts.Add(new(vertices, indices, materials, bodyId));
    }
    data.Image = ReadImage(zip, "photo.png");
    for (int i = 0; i < textures; i++) { cancel.ThrowIfCancellationRequested(); data.Textures.Add(ReadImage(zip, $"textures/{i}.png")); }
    return data;
  }

  static ZipArchive Open(string path)
  {
    // The file size is checked before opening, and then the entries' uncompressed sizes are summed
    // so that a small archive cannot expand past MaxBytes.
    if (new FileInfo(path).Length > 256 << 20) throw new InvalidDataException("Saved photo is too large.");
    ZipArchive zip = ZipFile.OpenRead(path);
    // If any check throws, the catch disposes the archive, because the caller never receives it.
    try
    {
      long uncompressed = 0;
      if (zip.Entries.Count > 260) throw new InvalidDataException("Saved photo has too many entries.");
      foreach (var entry in zip.Entries) { uncompressed += entry.Length; if (uncompressed > MaxBytes) throw new InvalidDataException("Saved photo exceeds the memory budget."); }
      return zip;
    }
    catch { zip.Dispose(); throw; }
  }
  /// <summary>
  /// Disposing the returned reader also closes the scene entry stream.
  /// </summary>
  static BinaryReader Reader(ZipArchive zip) => new((zip.GetEntry("scene.bin") ?? throw new InvalidDataException("Saved photo is missing its scene.")).Open(), System.Text.Encoding.UTF8);
  static string Header(BinaryReader reader)
  {
    if (reader.ReadInt32() != Magic || reader.ReadInt32() != 1) throw new InvalidDataException("Unsupported saved photo format.");
    // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a short read
    // is turned into an EndOfStreamException here.
    int size = Count(reader, 192); byte[] name = reader.ReadBytes(size); if (name.Length != size) throw new EndOfStreamException();
    return System.Text.Encoding.UTF8.GetString(name);
  }
  static void AddImage(ZipArchive zip, string name, byte[] bytes)
  {
    // Empty images are rejected as well as oversized ones, so Write needs a non-empty Image and
    // non-empty textures.
    if (bytes.Length == 0 || bytes.Length > MaxImage) throw new InvalidDataException("Photo texture exceeds the image budget.");
    // PNG data is already compressed, so the entry is stored without compression.
    using var stream = zip.CreateEntry(name, CompressionLevel.NoCompression).Open(); stream.Write(bytes);
  }
  static byte[] ReadImage(ZipArchive zip, string name)
  {
    var entry = zip.GetEntry(name) ?? throw new InvalidDataException("Saved photo is missing an image.");
    // Length is the uncompressed size, and at least 24 bytes ensures the signature, width and
    // height read below are in range.
    if (entry.Length < 24 || entry.Length > MaxImage) throw new InvalidDataException("Invalid saved image size.");
    using var stream = entry.Open(); using var memory = new MemoryStream(); stream.CopyTo(memory); var bytes = memory.ToArray();
    // Compares the first eight bytes with the standard PNG signature.
    if (!bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) throw new InvalidDataException("Saved image is not a PNG.");
    // In a PNG the first chunk is IHDR, which places the big-endian width at offset 16 and the
    // height at offset 20.
    var width = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4)); var height = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20, 4));
    if (width == 0 || height == 0 || width > 2048 || height > 2048) throw new InvalidDataException("Saved image dimensions exceed the budget.");
    return bytes;
  }
  /// <summary>
  /// Rejects negative values and values above max; Read applies this guard before every array it
  /// allocates.
  /// </summary>
  static int Count(BinaryReader reader, int max) { int value = reader.ReadInt32(); if (value < 0 || value > max) throw new InvalidDataException("Saved photo contains an invalid count."); return value; }
  /// <summary>
  /// Rejects NaN and infinities, so every vector built by Read2, Read3 and Read4 is finite.
  /// </summary>
  static float Number(BinaryReader reader) { float value = reader.ReadSingle(); if (!float.IsFinite(value)) throw new InvalidDataException("Saved photo contains an invalid number."); return value; }
  static Vector2 Read2(BinaryReader r) => new(Number(r), Number(r));
  static Vector3 Read3(BinaryReader r) => new(Number(r), Number(r), Number(r));
  static Vector4 Read4(BinaryReader r) => new(Number(r), Number(r), Number(r), Number(r));
  /// <summary>
  /// BinaryWriter writes little-endian floats, which Read2, Read3 and Read4 read back in the same
  /// component order.
  /// </summary>
  static void Write(BinaryWriter w, Vector2 v) { w.Write(v.X); w.Write(v.Y); }
  static void Write(BinaryWriter w, Vector3 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
  static void Write(BinaryWriter w, Vector4 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); w.Write(v.W); }
}
