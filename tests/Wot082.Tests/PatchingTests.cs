/*
 * Checks the patching library's input guards and chunking: the manifest parser must reject each
 * malformed manifest in the list, a saved manifest must load back unchanged, path checks must
 * refuse anything but plain relative paths, and FastCdc must cut contiguous chunks within its size
 * bounds. Manifests are built as JSON strings from small helpers so each bad case differs from a
 * valid one in one field.
 */
using Wot082.Patching;

namespace Wot082.Tests;

public class PatchingTests
{
    /// <summary>
    /// A 64-character lowercase hex string, the form a SHA-256 field must take; reused for both
    /// file and chunk hashes.
    /// </summary>
    private const string Sha = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";

    private static string Json(string files, int format = 1, string launch = "null")
        => $$"""{"format":{{format}},"build":3,"protocol":1,"channel":"mod","launch":{{launch}},"files":[{{files}}]}""";

    /// <summary>
    /// The default file is valid: one chunk of 10 bytes matching the file size of 10, packed into 7
    /// bytes.
    /// </summary>
    private static string File1(string path = "res/a.pyc", string sha = Sha, long size = 10, string chunks = $$"""{"sha":"{{Sha}}","size":10,"packed":7}""")
        => $$"""{"path":"{{path}}","size":{{size}},"sha256":"{{sha}}","chunks":[{{chunks}}]}""";

    /// <summary>
    /// Each entry breaks one rule: an unknown format, a parent-directory path, two paths equal
    /// except for case, a short uppercase hash, a zero packed size, a chunk of 4,194,305 bytes (one
    /// byte over 4 MiB), a file size of 11 against chunks summing to 10, an absolute launch path,
    /// and a JSON null.
    /// </summary>
    public static TheoryData<string> BadManifests => new()
    {
        Json(File1(), format: 2),
        Json(File1(path: "../x.pyc")),
        Json(File1() + "," + File1(path: "RES/A.pyc")),
        Json(File1(sha: "ABC")),
        Json(File1(chunks: $$"""{"sha":"{{Sha}}","size":10,"packed":0}""")),
        Json(File1(chunks: $$"""{"sha":"{{Sha}}","size":4194305,"packed":7}""", size: 4194305)),
        Json(File1(size: 11)),
        Json(File1(), launch: "\"/bin/sh\""),
        "null",
    };

    [Theory, MemberData(nameof(BadManifests))]
    public void ParseRefusesBadManifests(string json) => Assert.Throws<InvalidDataException>(() => Manifest.Parse(json));

    [Fact]
    public void SaveAndLoadKeepTheManifest()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "/manifest.json");
        // The second file has size 0 and no chunks, and it is also the launch target, so an empty
        // file and a relative launch path are both accepted; TotalSize is 10 + 0 = 10.
        Manifest.Parse(Json(File1() + "," + File1(path: "bin/run", size: 0, chunks: ""), launch: "\"bin/run\"")).Save(path);
        var back = Manifest.Load(path);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
        Assert.Equal((3, "bin/run", 10L), (back.Build, back.Launch, back.TotalSize));
        Assert.Equal(7, back.Files[0].Chunks[0].Packed);
        Assert.Contains("\"sha256\"", back.ToJson());
    }

    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("a//b")]
    [InlineData("a/./b")]
    [InlineData("a/../../b")]
    [InlineData("a\\b")]
    [InlineData("C:/x")]
    [InlineData("a/")]
    public void PathSafetyRefusesAllButPlainRelativePaths(string path)
    {
        Assert.False(PathSafety.IsSafeRelative(path));
        Assert.Throws<InvalidDataException>(() => PathSafety.ToLocal("/root", path));
        // A segment starting with a dot is still allowed; only "." and ".." segments are refused.
        Assert.True(PathSafety.IsSafeRelative("res_mods/0.8.2/.hidden/x.pyc"));
    }

    [Fact]
    public void FastCdcCutsWithinItsBounds()
    {
        // Input of exactly MinSize bytes is too short to cut and must come back as one chunk.
        var small = TestSite.Bytes(FastCdc.MinSize, 1);
        Assert.Single(FastCdc.Split(new MemoryStream(small), out _));

        var data = TestSite.Bytes(12 << 20, 2);
        var pieces = FastCdc.Split(new MemoryStream(data), out var sha);
        Assert.Equal(Hashing.Sha256Hex(data), sha);
        long offset = 0;
        foreach (var p in pieces)
        {
            Assert.Equal(offset, p.Offset);
            // Every chunk but the last must lie between MinSize and MaxSize; the last may be as
            // short as one byte.
            Assert.InRange(p.Length, p == pieces[^1] ? 1 : FastCdc.MinSize, FastCdc.MaxSize);
            Assert.Equal(Hashing.Sha256Hex(data.AsSpan((int)p.Offset, p.Length)), p.Sha);
            offset += p.Length;
        }
        Assert.Equal(data.Length, offset);

        // Three bytes inserted at offset 1000 must change only the first chunk: boundaries depend
        // on content, so every later chunk must keep its hash and the chunk count must stay the
        // same.
        var inserted = data[..1000].Concat(new byte[] { 1, 2, 3 }).Concat(data[1000..]).ToArray();
        var shifted = FastCdc.Split(new MemoryStream(inserted), out _);
        Assert.Equal(pieces.Skip(1).Select(p => p.Sha), shifted.Skip(1).Select(p => p.Sha));
    }
}
