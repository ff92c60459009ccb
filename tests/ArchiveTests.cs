using System.IO.Compression;
using System.Numerics;
using Xunit;
using Texture2D = UnityEngine.Texture2D;

namespace Viewfinder.Tests;

public sealed class ArchiveTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, and Dispose deletes it with everything
    /// inside.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("archive").FullName;
    private string File1 => Path.Combine(folder, "a.vfphoto");

    public void Dispose() => Directory.Delete(folder, true);

    internal static byte[] Png(int width, int height)
    {
        var texture = new Texture2D(width, height, UnityEngine.TextureFormat.RGBA32, false);
        // Red alternates between 0 and 1 and blue falls as 1/(i+1), so no two neighbouring pixels
        // match and the encoded PNG has real content.
        texture.SetPixels(Enumerable.Range(0, width * height).Select(i => new UnityEngine.Color(i % 2, 0.5f, 1f / (i + 1))).ToArray());
        return UnityEngine.ImageConversion.EncodeToPNG(texture).ToArray();
    }

    internal static PhotoData Sample(string name = "Beach")
    {
        // Every field the archive stores is filled so the round trip below checks each one.
        var data = new PhotoData { Name = name, Tilt = Quaternion.CreateFromYawPitchRoll(0, 0.3f, 0.1f), Anchor = 2.5f, Image = Png(4, 3) };
        data.Textures.Add(Png(2, 2));
        data.Bodies.Add(7, new PhotoData.Body(new Vector3(0.1f, 0.2f, 2), 2, 0.1f, 0.05f));
        var vertices = new[] { new Vertex(Vector3.Zero, Vector3.UnitY, Vector2.One, Vector4.One, Vector2.UnitX),
            new(Vector3.UnitX, Vector3.UnitY, Vector2.Zero, Vector4.UnitW), new(Vector3.UnitZ, Vector3.UnitY, Vector2.UnitY, Vector4.One),
            new(Vector3.One, Vector3.UnitY, Vector2.UnitX, Vector4.One) };
        // The part's body id 7 matches the Bodies key 7, which the "no body" case relies on. The
        // second surface uses texture -1 and the ground flag.
        data.Parts.Add(new(vertices, new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } },
            new PhotoData.Surface[] { new(0, Vector4.One, new(1, 1, 0, 0), false, Vector3.Zero, 1), new(-1, Vector4.UnitW, new(2, 2, 0.5f, 0), true, Vector3.UnitZ, 0) }, 7));
        return data;
    }

    [Fact]
    public void APhotoIsReadBackAsWritten()
    {
        var data = Sample();
        PhotoArchive.Write(File1, data);
        var read = PhotoArchive.Read(File1);
        Assert.Equal("Beach", PhotoArchive.ReadName(File1));
        Assert.Equal((data.Name, data.Tilt, data.Anchor), (read.Name, read.Tilt, read.Anchor));
        Assert.Equal(data.Bodies, read.Bodies);
        Assert.Equal(data.Image, read.Image);
        Assert.Equal(data.Textures, read.Textures);
        var (part, back) = (data.Parts[0], Assert.Single(read.Parts));
        Assert.Equal(part.Vertices, back.Vertices);
        Assert.Equal(part.Indices, back.Indices);
        Assert.Equal(part.Materials, back.Materials);
        Assert.Equal(7, back.BodyId);
        // After a successful write, only the archive itself is left in the folder.
        Assert.Equal(new[] { "a.vfphoto" }, Directory.GetFiles(folder).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData("no parts", "Photo exceeds the scene budget.")]
    [InlineData("no image", "Photo texture exceeds the image budget.")]
    [InlineData("garbage", null)]
    [InlineData("bad magic", "Unsupported saved photo format.")]
    [InlineData("no body", "A saved prop is missing its body.")]
    [InlineData("bad index", "Invalid saved mesh index.")]
    [InlineData("not a png", "Saved image is not a PNG.")]
    public void DamagedPhotosAreRefused(string damage, string message)
    {
        var data = Sample();
        var part = data.Parts[0];
        switch (damage)
        {
            case "no parts": data.Parts.Clear(); break;
            case "no image": data.Image = Array.Empty<byte>(); break;
            case "no body": data.Bodies.Clear(); break;
            // Index 4 is out of range for the four vertices 0 to 3.
            case "bad index": data.Parts[0] = part with { Indices = new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 4 } } }; break;
            case "not a png": data.Image = new byte[64]; break;
        }
        var error = Assert.Throws<InvalidDataException>(() =>
        {
            // The 100 zero bytes are not a zip at all, so no message is checked for this case.
            if (damage == "garbage") File.WriteAllBytes(File1, new byte[100]);
            else if (damage == "bad magic")
                using (var zip = ZipFile.Open(File1, ZipArchiveMode.Create))
                using (var scene = zip.CreateEntry("scene.bin").Open()) scene.Write(new byte[64]);
            else PhotoArchive.Write(File1, data);
            PhotoArchive.Read(File1);
        });
        if (message != null) Assert.Equal(message, error.Message);
        // Whether the write or the read fails, no .tmp file may be left behind.
        Assert.DoesNotContain(Directory.GetFiles(folder), path => path.EndsWith(".tmp"));
    }

    [Fact]
    public void UnreadableTexturesAreCopiedToPng()
    {
        var source = new Texture2D(3, 2, UnityEngine.TextureFormat.RGBA32, false);
        var pixels = new UnityEngine.Color32[] { new(255, 0, 0, 255), new(0, 255, 0, 255), new(0, 0, 255, 255), new(9, 9, 9, 255), new(200, 100, 50, 255), new(1, 2, 3, 255) };
        source.SetPixels32(pixels);
        // Passing true as the second argument makes the texture no longer readable from the CPU,
        // so ToPng cannot just read its pixels.
        source.Apply(false, true);
        var png = TextureCopy.ToPng(source);
        var loaded = TextureCopy.Load(png);
        Assert.Equal((3, 2), (loaded.width, loaded.height));
        var check = new Texture2D(1, 1, UnityEngine.TextureFormat.RGBA32, false);
        Assert.True(UnityEngine.ImageConversion.LoadImage(check, png));
        Assert.Equal(pixels, check.GetPixels32());
        // Thirty zero bytes are not an image and must be refused.
        Assert.Throws<InvalidDataException>(() => TextureCopy.Load(new byte[30]));
    }
}
