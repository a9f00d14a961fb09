/*
 * Packs a map of names to bytes into a gzip-compressed PAX tar held in memory, reads such an
 * archive back into a map, extracts it into a folder, and hashes a file as lowercase hex SHA-256.
 * Write and Read round-trip regular files by entry name.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;

namespace KubeOps.Kosi.KosiLib;

/// <summary>
/// package.tgz: a gzip tar of package.yaml and the included files.
/// </summary>
public static class PackageArchive
{
    public static byte[] Write(IDictionary<string, byte[]> entries)
    {
        var archive = new MemoryStream();
        // Both streams must be disposed before ToArray. Disposing them writes the tar end blocks
        // and the last gzip block, and MemoryStream.ToArray still works after the stream is
        // closed.
        using (var gzip = new GZipStream(archive, CompressionLevel.Optimal))
        using (var tar = new TarWriter(gzip, TarEntryFormat.Pax))
        {
            foreach (var (name, data) in entries)
            {
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(data) });
            }
        }

        return archive.ToArray();
    }

    public static Dictionary<string, byte[]> Read(byte[] archive)
    {
        var entries = new Dictionary<string, byte[]>();
        using var tar = new TarReader(new GZipStream(new MemoryStream(archive), CompressionMode.Decompress));
        while (tar.GetNextEntry() is { } entry)
        {
            // Entries without a data stream, such as directories, are skipped. A repeated name
            // keeps the last entry's bytes.
            if (entry.DataStream is null)
            {
                continue;
            }

            using var data = new MemoryStream();
            entry.DataStream.CopyTo(data);
            entries[entry.Name] = data.ToArray();
        }

        return entries;
    }

    public static void Unpack(byte[] archive, string directory)
    {
        using var gzip = new GZipStream(new MemoryStream(archive), CompressionMode.Decompress);
        // true overwrites files already in the folder.
        TarFile.ExtractToDirectory(gzip, directory, true);
    }

    public static string Sha256(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
