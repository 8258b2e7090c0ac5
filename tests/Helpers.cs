using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

// Runs the built exe with mono as the installer does, and writes the packages, patches and
// manifests that the tests read.
static class Game
{
    public static readonly string Root = Up(AppContext.BaseDirectory);
    public static readonly string Built = Path.Combine(Root, "src/bin/Debug/net48");

    static string Up(string d) => File.Exists(Path.Combine(d, "src/RomIntegrator.csproj")) ? d : Up(Path.GetDirectoryName(d.TrimEnd('/')));

    public static string Temp() => Directory.CreateTempSubdirectory("rom-test-").FullName;

    // Exit code, and the report when the last argument names a file, else stderr.
    public static (int, string) Run(string dir, params string[] args)
    {
        var start = new ProcessStartInfo("mono") { WorkingDirectory = Root, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(dir, "RomIntegrator.exe"));
        foreach (string a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start);
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, File.Exists(args[^1]) ? File.ReadAllText(args[^1]) : err);
    }

    public static JsonObject Shipped() => JsonNode.Parse(File.ReadAllText(Path.Combine(Built, "rom-manifest.json"))).AsObject();

    // A copy of the exe and its files in a new folder, with this manifest beside it.
    public static string With(JsonObject manifest)
    {
        string d = Temp();
        foreach (string f in Directory.GetFiles(Built)) File.Copy(f, Path.Combine(d, Path.GetFileName(f)));
        File.WriteAllText(Path.Combine(d, "rom-manifest.json"), manifest.ToJsonString());
        return d;
    }

    public static JsonObject With(JsonArray original, JsonArray enhanced)
    {
        var m = Shipped();
        m["original"] = original; m["enhanced"] = enhanced;
        return m;
    }

    public static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static JsonObject F(string path, byte[] data, string patch = null) =>
        new() { ["path"] = path, ["size"] = data.Length, ["sha256"] = Sha(data), ["patch"] = patch };

    public static byte[] Hex(string s) => Convert.FromHexString(s.Replace(" ", ""));

    public static byte[] Fghd(string header, string ops)
    {
        var o = new MemoryStream();
        using (var z = new GZipStream(o, CompressionMode.Compress)) z.Write(Encoding.ASCII.GetBytes(header).Concat(Hex(ops)).ToArray());
        return o.ToArray();
    }

    // Positions of data block n and of its next-block link, past a 4096-byte header and the
    // hash tables laid before every 170 blocks (and the one level-1 table after the first).
    static int Pos(int n) => (n + n / 170 + (n >= 170 ? 3 : 2)) * 4096;
    static int Link(int n) => ((n < 170 ? 0 : n / 170 * 171 + 1) + 1) * 4096 + n % 170 * 24 + 21;

    static int Blocks(byte[] data) => data == null ? 0 : (data.Length + 4095) / 4096;

    static void BE(byte[] p, int at, long v, int count) { for (int i = count - 1; i >= 0; i--, v >>= 8) p[at + i] = (byte)v; }

    // A LIVE package of these entries (parent -1 is the root, data null a directory). Block 0
    // holds the file table, and each file's blocks are stored in reverse order.
    public static byte[] Live(params (string name, int parent, byte[] data)[] entries)
    {
        int count = 1 + entries.Sum(e => Blocks(e.data));
        var p = new byte[Pos(count - 1) + 4096];
        Encoding.ASCII.GetBytes("LIVE").CopyTo(p, 0);
        p[0x342] = 0x10; p[0x379] = 0x24; p[0x37B] = 1; p[0x37c] = 1;
        int next = 1;
        for (int i = 0; i < entries.Length; i++)
        {
            var (name, parent, data) = entries[i];
            int r = Pos(0) + i * 64, k = Blocks(data);
            Encoding.UTF8.GetBytes(name).CopyTo(p, r);
            p[r + 0x28] = (byte)(name.Length | (data == null ? 0x80 : 0));
            BE(p, r + 0x32, parent & 0xffff, 2);
            if (data == null) continue;
            BE(p, r + 0x34, data.Length, 4);
            int first = next + k - 1;
            p[r + 0x2f] = (byte)first; p[r + 0x30] = (byte)(first >> 8); p[r + 0x31] = (byte)(first >> 16);
            for (int j = 0; j < k; j++)
            {
                int b = first - j;
                Array.Copy(data, j * 4096, p, Pos(b), Math.Min(4096, data.Length - j * 4096));
                BE(p, Link(b), j == k - 1 ? 0xffffff : b - 1, 3);
            }
            next += k;
        }
        return p;
    }
}
