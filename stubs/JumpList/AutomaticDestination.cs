// Stand-in for the JumpList library's AutomaticDestination (not served): the DestList entries of an
// *.automaticDestinations-ms compound file, each with its path and last modification time.
using System.Buffers.Binary;
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        public List<DestListEntry> DestListEntries { get; } = new List<DestListEntry>();

        public AutomaticDestination(string path)
        {
            byte[] data;
            using (var root = RootStorage.OpenRead(path))
            using (var stream = root.OpenStream("DestList"))
            {
                data = new byte[stream.Length];
                stream.ReadExactly(data);
            }

            if (data.Length == 0)
                return; // an empty jump list

            // header: 32 bytes, format version at 0, number of entries at 4;
            // entry: last modification time (FILETIME) at 100, path size in characters at 112 (version 1) or 128
            // (later versions), then the UTF-16 path; later versions add 4 bytes after it
            var version = BinaryPrimitives.ReadInt32LittleEndian(data);
            var count = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
            var pathSizeOffset = version == 1 ? 112 : 128;
            var offset = 32;
            for (var i = 0; i < count; i++)
            {
                var lastModified = DateTime.FromFileTimeUtc(BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(offset + 100)));
                var pathSize = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + pathSizeOffset)) * 2;
                var entryPath = Encoding.Unicode.GetString(data, offset + pathSizeOffset + 2, pathSize);
                DestListEntries.Add(new DestListEntry(entryPath, lastModified));
                offset += pathSizeOffset + 2 + pathSize + (version == 1 ? 0 : 4);
            }
        }
    }

    public class DestListEntry
    {
        public string Path { get; }
        public DateTime LastModified { get; }

        public DestListEntry(string path, DateTime lastModified)
        {
            Path = path;
            LastModified = lastModified;
        }
    }
}
