/*
 * Runs the RomIntegrator exe end to end under mono through the Game helpers and checks its exit
 * code and report text. The built folder is used with its shipped manifest, or the exe is copied
 * into a temp folder beside a changed manifest, sometimes after a LIVE package or gzip HD patch is
 * written. The prepare tests also inspect the output folder afterwards.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using static Game;

public class Tests
{
    /// <summary>
    /// Validate, PackageReading and PrepareFromPackage expect exactly this report on success, the
    /// first and last comparing the whole report.
    /// </summary>
    const string Ok = "Game data verified successfully.";

    [Theory]
    [InlineData("stubs/game")]
    [InlineData("stubs/game.live")]
    public void Validate(string source)
    {
        // Both stub forms, a plain folder and a LIVE package, must pass against the shipped
        // manifest with exit code 0.
        Assert.Equal((0, Ok), Run(Built, "validate", source, Path.Combine(Temp(), "r.txt")));
    }

    [Fact]
    public void PrepareFromPackage()
    {
        string t = Temp(), o = Path.Combine(t, "out");
        Assert.Equal((0, Ok), Run(Built, "prepare", "stubs/game.live", o, Path.Combine(t, "r.txt")));
        // Original files are expected under assets and enhanced ones under assets-enhanced, each
        // at its manifest path.
        foreach (var (list, dir) in new[] { ("original", "assets"), ("enhanced", "assets-enhanced") })
            foreach (JsonNode f in Shipped()[list].AsArray())
            {
                byte[] data = File.ReadAllBytes(Path.Combine(o, dir, (string)f["path"]));
                Assert.Equal(((long)f["size"], (string)f["sha256"]), (data.LongLength, Sha(data)));
            }
        // The graphics pack beside the exe is expected to be copied byte for byte into the
        // enhanced folder.
        Assert.Equal(File.ReadAllText(Path.Combine(Built, "graphics-pack.json")), File.ReadAllText(Path.Combine(o, "assets-enhanced/graphics-pack.json")));
    }

    [Fact]
    public void FailingRunReportsPlainMessage()
    {
        Assert.Equal((1, "The selected ROM package does not exist."), Run(Built, "validate", "stubs/none.live", Path.Combine(Temp(), "r.txt")));
    }

    // A package of Media/, Media/cd (blocks 2, 1) and Media/ab (172 blocks, 174 down to 3, across
    // the hash tables), each case changing the bytes at one place. The file table is at 8192.
    [Theory]
    [InlineData(0, "", Ok)]
    [InlineData(0, "504b0304", "not an ISO, ZIP or emulator save")]
    [InlineData(0x379, "00", "Unsupported STFS hash-table mode")]
    [InlineData(0x37c, "0000", "Invalid ROM file table.")]
    [InlineData(8192 + 64, "2e2e", "Unsafe ROM file name.")]
    [InlineData(8192 + 64, "5c64", "Unsafe ROM file name.")]
    [InlineData(8192 + 64, "3a64", "Unsafe ROM file name.")]
    [InlineData(8192 + 64 + 0x32, "0002", "Invalid ROM parent directory.")]
    [InlineData(8192 + 128 + 0x32, "0001", "Invalid ROM parent directory.")]
    [InlineData(8192 + 128, "6364", "Duplicate ROM path.")]
    [InlineData(8192 + 64 + 0x2f, "feffff", "ROM contains an out-of-range block.")]
    [InlineData(4096 + 2 * 24 + 21, "000002", "Truncated or cyclic ROM block chain.")]
    public void PackageReading(int at, string bytes, string message)
    {
        // A fixed seed keeps the file contents, and so the manifest hashes, the same on every run.
        var rnd = new Random(1);
        // The 5000 bytes of cd fill 2 blocks and ab fills 172, the last one 3996 bytes long.
        byte[] cd = new byte[5000], ab = new byte[172 * 4096 - 100];
        rnd.NextBytes(cd); rnd.NextBytes(ab);
        byte[] p = Live(("Media", -1, null), ("cd", 0, cd), ("ab", 0, ab));
        // With bytes "", Hex gives an empty array, so the Ok case leaves the package untouched.
        Hex(bytes).CopyTo(p, at);
        string t = Temp(), pkg = Path.Combine(t, "game.live");
        File.WriteAllBytes(pkg, p);
        // The manifest lists only the two files as original, with nothing enhanced, so validate
        // checks just these.
        var (code, report) = Run(With(With(new JsonArray(F("Media/cd", cd), F("Media/ab", ab)), new JsonArray())), "validate", pkg, Path.Combine(t, "r.txt"));
        Assert.Contains(message, report);
        Assert.Equal(message == Ok ? 0 : 1, code);
    }

    // The shipped manifest with one value changed.
    [Theory]
    [InlineData("stubs/game", "original/1/path", "\"Media/none\"", "Required game file is missing: Media/none")]
    [InlineData("stubs/game.live", "original/1/path", "\"Media/none\"", "Required file is missing from the ROM: Media/none")]
    [InlineData("stubs/game", "original/1/size", "1", "Game file size does not match")]
    [InlineData("stubs/game.live", "original/1/size", "1", "not the supported World/XBLA build")]
    [InlineData("stubs/game.live", "original/1/sha256", "\"00\"", "ROM verification failed for")]
    [InlineData("stubs/game", "original/1/path", "\"../game.live\"", "Data path escapes its destination.")]
    [InlineData("stubs/game", "title", "\"Other\"", "Installer game manifest is invalid.")]
    public void Verification(string source, string key, string value, string message)
    {
        var m = Shipped();
        string[] k = key.Split('/');
        JsonNode n = m;
        // Walks every key segment but the last, indexing arrays by numeric ones, so
        // "original/1/size" reaches m["original"][1].
        foreach (string s in k[..^1]) n = int.TryParse(s, out int i) ? n[i] : n[s];
        // The value is parsed as JSON, which is why string values carry their own quotes.
        n[k[^1]] = JsonNode.Parse(value);
        var (code, report) = Run(With(m), "validate", source, Path.Combine(Temp(), "r.txt"));
        Assert.Equal(1, code);
        Assert.Contains(message, report);
    }

    // Prepares a = "abcd" into "ABCD" through each patch (none: a plain copy), into a folder
    // that must stay empty when it fails.
    [Theory]
    [InlineData("FGHD0002", "00 04000000 41424344 ff", "Invalid HD patch header.")]
    [InlineData("FGHD0001", "01 0300000000000000 02000000", "Invalid HD copy range.")]
    [InlineData("FGHD0001", "00 05000000", "Invalid HD literal range.")]
    [InlineData("FGHD0001", "07", "Unknown HD patch operation.")]
    [InlineData("FGHD0001", "00 04000000 41424344 ff 00", "HD patch output length mismatch.")]
    [InlineData("FGHD0001", "00 03000000 414243 ff", "HD patch output length mismatch.")]
    [InlineData("FGHD0001", "00 04000000 41424345 ff", "HD output verification failed: a")]
    [InlineData(null, null, "Integrated game data failed verification: a")]
    public void HdPatch(string header, string ops, string message)
    {
        // g stands in for a game folder, and o is left empty so the test can see whether prepare
        // wrote anything into it.
        string g = Temp(), t = Temp(), o = Path.Combine(t, "o");
        File.WriteAllText(Path.Combine(g, "default.xex"), "x");
        File.WriteAllText(Path.Combine(g, "a"), "abcd");
        string exe = With(With(new JsonArray(F("a", Encoding.ASCII.GetBytes("abcd"))),
            new JsonArray(F("a", Encoding.ASCII.GetBytes("ABCD"), header == null ? null : "p.fghd"))));
        // The patch sits beside the exe copy, where the enhanced entry names it, as gzip of the
        // ASCII header followed by the op bytes.
        if (header != null) File.WriteAllBytes(Path.Combine(exe, "p.fghd"), Fghd(header, ops));
        var (code, report) = Run(exe, "prepare", g, Path.Combine(o, "out"), Path.Combine(t, "r.txt"));
        // The whole report must equal the message, and the exit code must be 1.
        Assert.Equal((1, message), (code, report));
        // Prepare writes into o/out, so o must have no entries after any failure.
        Assert.Empty(Directory.GetFileSystemEntries(o));
    }

    [Fact]
    public void PrepareRefusesExistingDestination()
    {
        string t = Temp(), o = Path.Combine(t, "out");
        Directory.CreateDirectory(o);
        File.WriteAllText(Path.Combine(o, "keep"), "kept");
        // The refusal must come before anything is written.
        Assert.Equal((1, "The prepared-data destination already exists."), Run(Built, "prepare", "stubs/game.live", o, Path.Combine(t, "r.txt")));
        // The kept file must remain the only entry.
        Assert.Equal(new[] { Path.Combine(o, "keep") }, Directory.GetFileSystemEntries(o));
    }

    // The report is the last argument only when the extra one is given; else stderr is read.
    [Theory]
    [InlineData(1, "validate", "Usage: RomIntegrator validate")]
    [InlineData(1, "check stubs/game {t}/r.txt", "Unknown ROM integration command.")]
    [InlineData(0, "prepare stubs/game.live {t}/out", "")]
    public void Arguments(int code, string args, string message)
    {
        // {t} becomes a fresh temp folder, and the split gives one argument per word; in the
        // prepare case the last argument is a folder, not a file, so stderr is read, and the empty
        // message lets only the exit code decide.
        var (c, report) = Run(Built, args.Replace("{t}", Temp()).Split(' '));
        Assert.Equal(code, c);
        Assert.Contains(message, report);
    }
}
