/*
 * Checks and prepares game data taken either from an STFS package file or from an already
 * extracted folder, driven by a JSON manifest that lists each expected file with its size and
 * SHA-256. Source hides the two input kinds behind one Read call, which returns only bytes whose
 * size and hash match the manifest. Prepare writes those verified originals into a fresh staging
 * folder under assets, then builds assets-enhanced by copying each file or rebuilding it from a
 * gzip patch. Every output is hashed again, and only then is the staging folder renamed to the
 * requested destination. Main loads the manifest, runs validate or prepare, and reports the
 * outcome through its exit code and an optional report file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Field names are lowercase to match the manifest's JSON keys for JavaScriptSerializer; patch is a
/// path relative to the application folder, and an empty value means the enhanced file is the
/// original copied unchanged.
/// </summary>
public class GameFile { public string path; public long size; public string sha256; public string patch; }
/// <summary>
/// The title must equal Brand, or Main rejects the manifest.
/// </summary>
public class GameManifest { public string title; public GameFile[] original; public GameFile[] enhanced; }

class RomIntegrator
{
    const string Brand = "Frogger Hyper Arcade HD Edition XBOX 360 PC-Port by renretix";
    /// <summary>
    /// The application folder, which holds rom-manifest.json, graphics-pack.json and the patch
    /// files.
    /// </summary>
    static string Support = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Returns the digest as lowercase hex with no dashes, the same form the manifest stores, so
    /// results compare as plain strings.
    /// </summary>
    static string Hash(byte[] data)
    {
        using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    static string HashFile(string path)
    {
        using (var stream = File.OpenRead(path)) using (var s = SHA256.Create())
            return BitConverter.ToString(s.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Reads count bytes as a big-endian integer, for example bytes 01 02 with count 2 give 258.
    /// </summary>
    static long BE(byte[] d, int p, int count)
    {
        long v = 0;
        for (int i = 0; i < count; i++) v = (v << 8) | d[p + i];
        return v;
    }

    /// <summary>
    /// Reads three bytes little-endian, so 01 02 03 give 0x030201.
    /// </summary>
    static int LE3(byte[] d, int p) { return d[p] | (d[p + 1] << 8) | (d[p + 2] << 16); }

    /// <summary>
    /// Holds either folder (extracted input) or package plus the path table (package input);
    /// exactly one of the two is set after construction.
    /// </summary>
    class Source : IDisposable
    {
        FileStream package;
        string folder;
        long dataBase;
        class Entry { public int block; public int size; }
        Dictionary<string, Entry> files = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The bounds test is written as offset &gt; Length - size so that offset + size cannot
        /// overflow; the loop is needed because Read may return fewer bytes than requested.
        /// </summary>
        byte[] At(long offset, int size)
        {
            if (offset < 0 || size < 0 || offset > package.Length - size) throw new InvalidDataException("ROM contains an out-of-range block.");
            package.Position = offset;
            byte[] data = new byte[size];
            int done = 0;
            while (done < size)
            {
                int read = package.Read(data, done, size - done);
                if (read == 0) throw new EndOfStreamException();
                done += read;
            }
            return data;
        }

        /// <summary>
        /// Maps a data block number to its physical 4096-byte slot by adding the hash blocks that
        /// sit between data blocks at each of up to three levels. Example: block 0 gives i = 0 + 1
        /// = 1; block 170 gives 170 + 2 at the first level, then + 1 at the second, so 173.
        /// </summary>
        long Offset(int block)
        {
            if (block < 0 || block >= 0xffffff) throw new InvalidDataException("Invalid ROM block number.");
            long i = block, b = 170;
            for (int level = 0; level < 3; level++)
            {
                i += (block + b) / b;
                if (block < b) break;
                b *= 170;
            }
            return dataBase + i * 4096;
        }

        /// <summary>
        /// Finds the hash block that covers this data block, then reads the three big-endian bytes
        /// at offset 21 of its 24-byte record; these hold the number of the next block in the file.
        /// Example: block 170 gives i = 1 * 171 + 0 + 1 = 172, record 0.
        /// </summary>
        int Next(int block)
        {
            long i = block < 170 ? 0 : block / 170 * 171 + block / 28900 + 1;
            if (block >= 28900) i++;
            return (int)BE(At(dataBase + i * 4096 + (block % 170) * 24 + 21, 3), 0, 3);
        }

        /// <summary>
        /// Follows a file's block chain and copies up to 4096 bytes from each block. The size cap
        /// bounds the allocation, and the seen set stops a chain that loops back on itself.
        /// 0xffffff ends a chain early, which counts as truncation. Next is only called while more
        /// data is still needed, so the last block's link is never read.
        /// </summary>
        byte[] Chain(int block, int size)
        {
            if (size < 0 || size > 512 * 1024 * 1024) throw new InvalidDataException("Unsupported ROM file size.");
            byte[] data = new byte[size];
            int done = 0;
            var seen = new HashSet<int>();
            while (done < size)
            {
                if (block == 0xffffff || !seen.Add(block)) throw new InvalidDataException("Truncated or cyclic ROM block chain.");
                int count = Math.Min(4096, size - done);
                Buffer.BlockCopy(At(Offset(block), count), 0, data, done, count);
                done += count;
                if (done < size) block = Next(block);
            }
            return data;
        }

        /// <summary>
        /// A directory counts as extracted input if it has default.xex; anything else must be an
        /// existing package file.
        /// </summary>
        public Source(string source)
        {
            if (Directory.Exists(source))
            {
                folder = Path.GetFullPath(source);
                if (!File.Exists(SafePath(folder, "default.xex"))) throw new InvalidDataException("Choose the extracted folder containing default.xex and Media.");
                return;
            }
            if (!File.Exists(source)) throw new FileNotFoundException("The selected ROM package does not exist.");
            package = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                byte[] header = At(0, 925);
                string type = Encoding.ASCII.GetString(header, 0, 4);
                if (type != "LIVE" && type != "PIRS" && type != "CON ") throw new InvalidDataException("Select an Xbox Live Arcade LIVE/PIRS/CON package, not an ISO, ZIP or emulator save.");
                // Rounds the header value up to a multiple of 4096, for example 5000 becomes 8192.
                dataBase = (BE(header, 832, 4) + 4095) & ~4095L;
                if (header[0x379] != 0x24 || (header[0x37B] & 1) == 0) throw new InvalidDataException("Unsupported STFS hash-table mode. Use the original XBLA LIVE package or an extracted game folder.");
                // The table length is read as a count of 4096-byte blocks, little-endian, and its
                // first block is a three-byte little-endian number.
                int entries = header[0x37c] | (header[0x37d] << 8);
                if (entries < 1 || entries > 4096) throw new InvalidDataException("Invalid ROM file table.");
                byte[] table = Chain(LE3(header, 0x37e), entries * 4096);
                // Each table record is 0x40 bytes; a record whose first byte is zero is skipped as
                // unused.
                var paths = new string[table.Length / 0x40];
                var directory = new bool[paths.Length];
                for (int i = 0; i < paths.Length; i++)
                {
                    int p = i * 0x40;
                    if (table[p] == 0) continue;
                    // The low six bits give the name length and bit 0x80 marks a directory.
                    int l = table[p + 0x28] & 0x3f;
                    if (l < 1 || l > 40) throw new InvalidDataException("Invalid ROM file name.");
                    // The decoder is built to throw on invalid bytes, so a malformed name ends
                    // construction.
                    string name = new UTF8Encoding(false, true).GetString(table, p, l);
                    // Rejecting separators and dot names keeps each table name a single path
                    // segment, so a stored path cannot climb out of its folder when later joined
                    // with SafePath.
                    if (name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) throw new InvalidDataException("Unsafe ROM file name.");
                    int parent = (int)BE(table, p + 0x32, 2);
                    string full = name;
                    if (parent != 0xffff)
                    {
                        // A parent must be an earlier directory record, which lets full paths be
                        // built in one forward pass. 0xffff means the entry sits at the root.
                        if (parent >= i || paths[parent] == null || !directory[parent]) throw new InvalidDataException("Invalid ROM parent directory.");
                        full = paths[parent] + "/" + name;
                    }
                    paths[i] = full; directory[i] = (table[p + 0x28] & 0x80) != 0;
                    if (!directory[i])
                    {
                        if (files.ContainsKey(full)) throw new InvalidDataException("Duplicate ROM path.");
                        // checked makes a size above int range throw rather than wrap to a
                        // negative value.
                        files.Add(full, new Entry { block = LE3(table, p + 0x2f), size = checked((int)BE(table, p + 0x34, 4)) });
                    }
                }
            }
            catch { package.Dispose(); package = null; throw; }
        }

        /// <summary>
        /// Sizes are compared before any bytes are read, so a mismatched file fails without being
        /// loaded; the hash check at the end applies to both input kinds.
        /// </summary>
        public byte[] Read(GameFile spec)
        {
            byte[] data;
            if (folder != null)
            {
                string path = SafePath(folder, spec.path);
                if (!File.Exists(path)) throw new FileNotFoundException("Required game file is missing: " + spec.path);
                if (new FileInfo(path).Length != spec.size) throw new InvalidDataException("Game file size does not match: " + spec.path);
                data = File.ReadAllBytes(path);
            }
            else
            {
                Entry e;
                if (!files.TryGetValue(spec.path, out e)) throw new InvalidDataException("Required file is missing from the ROM: " + spec.path);
                if (e.size != spec.size) throw new InvalidDataException("The ROM is not the supported World/XBLA build: " + spec.path);
                data = Chain(e.block, e.size);
            }
            if (data.LongLength != spec.size || Hash(data) != spec.sha256)
                throw new InvalidDataException("ROM verification failed for " + spec.path + ". Use the unmodified World/XBLA game data; do not select the HD assets folder.");
            return data;
        }

        public void Dispose() { if (package != null) package.Dispose(); }
    }

    /// <summary>
    /// Rejects empty or rooted paths, normalises the rest, and requires the result to sit under
    /// root. The trailing separator on the prefix stops a root of C:\a from matching C:\ab.
    /// </summary>
    static string SafePath(string root, string relative)
    {
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative)) throw new InvalidDataException("Invalid data path.");
        string combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Data path escapes its destination.");
        return LongPath(combined);
    }

    /// <summary>
    /// On Windows adds the extended-length prefix, mapping \\server\share\x to
    /// \\?\UNC\server\share\x and C:\x to \\?\C:\x; other platforms get the path back unchanged.
    /// </summary>
    static string LongPath(string path)
    {
        if (Path.DirectorySeparatorChar != '\\') return path;
        if (path.StartsWith(@"\\?\")) return path;
        path = Path.GetFullPath(path);
        return path.StartsWith(@"\\") ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
    }

    /// <summary>
    /// Copies exactly length bytes in 64 KiB chunks and throws if input ends first.
    /// </summary>
    static void CopyExact(Stream input, Stream output, long length)
    {
        if (length < 0) throw new InvalidDataException("Negative patch length.");
        var buffer = new byte[65536];
        while (length > 0)
        {
            int n = input.Read(buffer, 0, (int)Math.Min(length, buffer.Length));
            if (n == 0) throw new EndOfStreamException("Truncated graphics patch.");
            output.Write(buffer, 0, n); length -= n;
        }
    }

    /// <summary>
    /// The patch is gzip data: an 8-byte magic string, then operations read little-endian by
    /// BinaryReader. Operation 1 copies an int64 offset and int32 length from the original, 0
    /// copies an int32-length literal straight from the gzip stream, and 255 ends the patch. Every
    /// length is checked against target.size - written, so output can never grow past the expected
    /// size.
    /// </summary>
    static void Patch(string original, string destination, GameFile target)
    {
        string patchPath = SafePath(Support, target.patch);
        using (var inputStream = File.OpenRead(original))
        using (var patchStream = File.OpenRead(patchPath))
        using (var gzip = new GZipStream(patchStream, CompressionMode.Decompress))
        using (var reader = new BinaryReader(gzip))
        using (var output = File.Create(destination))
        {
            if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "FGHD0001") throw new InvalidDataException("Invalid HD patch header.");
            long written = 0;
            while (true)
            {
                byte operation = reader.ReadByte();
                if (operation == 255) break;
                if (operation == 1)
                {
                    long offset = reader.ReadInt64();
                    int length = reader.ReadInt32();
                    if (offset < 0 || length < 0 || offset > inputStream.Length - length || length > target.size - written) throw new InvalidDataException("Invalid HD copy range.");
                    inputStream.Position = offset; CopyExact(inputStream, output, length); written += length;
                }
                else if (operation == 0)
                {
                    int length = reader.ReadInt32();
                    if (length < 0 || length > target.size - written) throw new InvalidDataException("Invalid HD literal range.");
                    CopyExact(gzip, output, length); written += length;
                }
                else throw new InvalidDataException("Unknown HD patch operation.");
            }
            // Also requires the gzip stream to be empty after the end marker, so trailing data is
            // rejected.
            if (written != target.size || gzip.ReadByte() != -1) throw new InvalidDataException("HD patch output length mismatch.");
        }
        // Runs after the using block has closed the output, so the whole file is on disk when it
        // is hashed.
        if (HashFile(destination) != target.sha256) throw new InvalidDataException("HD output verification failed: " + target.path);
    }

    /// <summary>
    /// Deletes the staging tree depth-first but throws on any reparse point instead of following
    /// it, so deletion stays inside the folder this program created.
    /// </summary>
    static void DeleteOwnedStage(string stage)
    {
        foreach (string path in Directory.GetFileSystemEntries(LongPath(stage)))
        {
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Unexpected link in installer staging directory.");
            if ((attributes & FileAttributes.Directory) != 0) DeleteOwnedStage(path); else File.Delete(path);
        }
        Directory.Delete(LongPath(stage));
    }

    /// <summary>
    /// The destination must not exist yet. Staging is a randomly named sibling in the same parent
    /// folder, so the final Directory.Move is a rename within one volume and the output appears
    /// only once complete.
    /// </summary>
    static void Prepare(string source, string output, GameManifest manifest)
    {
        output = Path.GetFullPath(output);
        if (Directory.Exists(output) || File.Exists(output)) throw new IOException("The prepared-data destination already exists.");
        string parent = Path.GetDirectoryName(output);
        Directory.CreateDirectory(LongPath(parent));
        string temp = Path.Combine(parent, ".frogger-import-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(LongPath(temp));

        try
        {
            using (var rom = new Source(source))
                foreach (GameFile file in manifest.original)
                {
                    byte[] data = rom.Read(file);
                    string target = SafePath(temp, "assets/" + file.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.WriteAllBytes(target, data);
                }

            foreach (GameFile file in manifest.enhanced)
            {
                string original = SafePath(temp, "assets/" + file.path);
                string target = SafePath(temp, "assets-enhanced/" + file.path);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Patch already checks the hash; the test below also covers plain copies.
                if (string.IsNullOrEmpty(file.patch)) File.Copy(original, target);
                else Patch(original, target, file);
                if (new FileInfo(target).Length != file.size || HashFile(target) != file.sha256)
                    throw new InvalidDataException("Integrated game data failed verification: " + file.path);
            }

            File.WriteAllText(SafePath(temp, "assets-enhanced/graphics-pack.json"), File.ReadAllText(Path.Combine(Support, "graphics-pack.json")), new UTF8Encoding(false));
            Directory.Move(LongPath(temp), LongPath(output));
        }
        finally
        {
            // The folder is still present only if an error came before or during the move; cleanup
            // errors are swallowed so the original exception reaches Main.
            if (Directory.Exists(temp))
            {
                try { DeleteOwnedStage(temp); } catch { }
            }
        }
    }

    static int Main(string[] args)
    {
        string resultPath = null;
        try
        {
            if (args.Length < 2) throw new ArgumentException("Usage: RomIntegrator validate <ROM-or-folder> [report] | prepare <ROM-or-folder> <new-output-folder> [report]");
            // The report path is the last argument once there are 3 arguments for validate or 4
            // for prepare; for example, prepare rom out report.txt writes to report.txt.
            resultPath = args.Length >= (args[0] == "prepare" ? 4 : 3) ? args[args.Length - 1] : null;
            var serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;
            GameManifest manifest = serializer.Deserialize<GameManifest>(File.ReadAllText(Path.Combine(Support, "rom-manifest.json")));
            if (manifest == null || manifest.title != Brand || manifest.original == null || manifest.enhanced == null) throw new InvalidDataException("Installer game manifest is invalid.");
            if (args[0] == "validate")
            {
                // Validate reads and verifies every original file but writes nothing.
                using (var rom = new Source(args[1])) foreach (GameFile file in manifest.original) rom.Read(file);
            }
            else if (args[0] == "prepare" && args.Length >= 3) Prepare(args[1], args[2], manifest);
            else throw new ArgumentException("Unknown ROM integration command.");
            if (resultPath != null) File.WriteAllText(resultPath, "Game data verified successfully.", new UTF8Encoding(false));
            return 0;
        }
        catch (Exception ex)
        {
            string message = ex.Message;
            if (ex is PathTooLongException) message = "A ROM or temporary-data path is too long. Use a shorter folder path.";
            else if (ex is UnauthorizedAccessException) message = "Access to the ROM or temporary-data folder was denied. Choose a readable ROM and writable installation location.";
            else if (ex is DirectoryNotFoundException) message = "A required ROM or temporary-data directory could not be accessed.";
            // The full exception goes to stderr, while the report file gets the shorter message; a
            // failure to write the report is ignored so exit code 1 still gets returned.
            Console.Error.WriteLine(ex.ToString());
            if (resultPath != null) { try { File.WriteAllText(resultPath, message, new UTF8Encoding(false)); } catch { } }
            return 1;
        }
    }
}
