/*
 * Finds the full path of a recently used document from its bare file name by reading the Windows
 * jump-list files in the user's Recent\AutomaticDestinations folder. Each parsed file is cached by
 * its path and parsed again only when its last-write time changes. Across all files, the match
 * with the newest last-modified time wins. The call also reports whether any file was parsed
 * afresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    public class JumpListRecentFileRetriever
    {
        /// <summary>
        /// Parsed jump-list files by path, compared ignoring case; an entry is replaced whenever
        /// the file's last-write time differs from the stored one.
        /// </summary>
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> m_destinations =
            new Dictionary<string, AutomaticDestinationWithTimestamp>(StringComparer.OrdinalIgnoreCase);

        private bool m_isEnabled;

        public bool IsEnabled => m_isEnabled;

        public void SetIsEnabled(bool isEnabled)
        {
            m_isEnabled = isEnabled;
        }

        public (string realDocumentName, bool isFromDisk) GetRecentFilePathDocument(string name, int processId)
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Recent", "AutomaticDestinations");
            if (!Directory.Exists(directory))
            {
                // Without the folder there is nothing to search, so no path is returned and
                // nothing counts as read from disk.
                return (null, false);
            }

            string realDocumentName = null;
            // Starting at MinValue lets any dated entry win; because the test at the match is
            // strict, the first of two equally new matches is kept.
            var lastModified = DateTime.MinValue;
            var isFromDisk = false;
            foreach (var file in Directory.GetFiles(directory, "*.automaticDestinations-ms"))
            {
                try
                {
                    var timestamp = File.GetLastWriteTimeUtc(file);
                    // A file is parsed when it is not cached yet or its write time changed; if
                    // parsing throws, nothing is stored, so the next call tries that file again.
                    if (!m_destinations.TryGetValue(file, out var destination) || destination.Timestamp != timestamp)
                    {
                        destination = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), timestamp);
                        m_destinations[file] = destination;
                        isFromDisk = true;
                    }

                    foreach (var entry in destination.AutomaticDestination.DestListEntries)
                    {
                        // the paths are Windows paths: take the file name after the last separator
                        var fileName = entry.Path.Substring(entry.Path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                        // Example: for name "X.TXT", entries C:\a\x.txt modified at 10:00 and
                        // D:\x.txt modified at 11:00 give D:\x.txt.
                        if (entry.LastModified > lastModified && string.Equals(fileName, name, StringComparison.OrdinalIgnoreCase))
                        {
                            realDocumentName = entry.Path;
                            lastModified = entry.LastModified;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A file that fails is logged and skipped, and the remaining files are still
                    // searched.
                    ApplicationLog.WriteError(e);
                }
            }

            return (realDocumentName, isFromDisk);
        }
    }
}
