using System.Text;
using OpenMcdf;

namespace Tests
{
    // Writes an *.automaticDestinations-ms compound file whose DestList stream (format version 3) holds the given entries.
    internal static class JumpListFile
    {
        public static void Write(string path, params (string Path, DateTime LastAccess)[] entries)
        {
            var data = new MemoryStream();
            var writer = new BinaryWriter(data);
            writer.Write(3);                 // format version
            writer.Write(entries.Length);    // number of entries
            writer.Write(new byte[24]);
            for (var i = 0; i < entries.Length; i++)
            {
                writer.Write(new byte[88]);  // checksum, droids, host name
                writer.Write(i + 1);         // entry number
                writer.Write(new byte[8]);
                writer.Write(entries[i].LastAccess.ToFileTimeUtc()); // at 100
                writer.Write(-1);            // not pinned
                writer.Write(new byte[16]);
                writer.Write((ushort)entries[i].Path.Length);        // at 128
                writer.Write(Encoding.Unicode.GetBytes(entries[i].Path));
                writer.Write(0);
            }

            using var root = RootStorage.Create(path);
            using var stream = root.CreateStream("DestList");
            stream.Write(data.ToArray());
        }
    }
}
