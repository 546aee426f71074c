/*
 * Watches one file path and raises Changed when that file is created, changed, deleted or renamed,
 * or when its containing directory is renamed while holding the file. Start builds two
 * FileSystemWatcher instances rooted one directory above the file's folder, both including
 * subdirectories: one filtered on the file name for file events, and one unfiltered for renames.
 * Stop tears both down. lockObject serializes Start, Stop and the file-event handler, so a file
 * event arriving after Stop finds a null watcher and is dropped. Every path match is a
 * case-insensitive ordinal comparison against full paths.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly object lockObject = new object();
        /// <summary>
        /// Starts as an empty delegate so OnChange can invoke it with no null check, even when
        /// nobody has subscribed.
        /// </summary>
        private EventHandler changed = delegate { };

        public event EventHandler Changed
        {
            add { this.changed += value; }
            remove { this.changed -= value; }
        }

        private FileSystemWatcher watcher;
        private FileSystemWatcher directoryWatcher;
        private readonly string path;
        private readonly string filename;
        private readonly string directory;
        private readonly string parentDirectory;

        public CustomTitleFileWatcher(string path)
        {
            this.path = path;

            this.filename = Path.GetFileName(path);
            this.directory = Path.GetDirectoryName(path);

            // Rooting the watchers one level higher lets renames of the file's own directory be
            // reported; for C:\a\b\t.txt the root is C:\a.
            this.parentDirectory = Path.GetDirectoryName(directory);
        }

        public void Start()
        {
            lock (this.lockObject)
            {
                try
                {
                    // Clears any earlier watchers so repeated Start calls never leave duplicates
                    // raising events; Stop's own lock is re-entered on the same thread, which
                    // Monitor allows.
                    this.Stop();

                    this.directoryWatcher = new FileSystemWatcher(this.parentDirectory);

                    this.directoryWatcher.Renamed += watcher_RenamedEventInternal;
                    this.directoryWatcher.IncludeSubdirectories = true;
                    this.directoryWatcher.EnableRaisingEvents = true;

                    this.watcher = new FileSystemWatcher(this.parentDirectory, this.filename);
                    
                    this.watcher.Created += watcher_FileEventInternal;
                    this.watcher.Changed += watcher_FileEventInternal;
                    this.watcher.Deleted += watcher_FileEventInternal;
                    this.watcher.Renamed += watcher_RenamedEventInternal;
                    this.watcher.IncludeSubdirectories = true;
                    this.watcher.EnableRaisingEvents = true;
                }
                catch (Exception err)
                {
                    // Failures, such as a missing root directory, are logged instead of thrown,
                    // and any watcher already created before the failure stays in place.
                    ApplicationLog.WriteError(err);
                }                
            }
        }

        public void Stop()
        {
            lock (this.lockObject)
            {
                if (this.watcher != null)
                {
                    // Raising is switched off before handlers are detached, so no new events start
                    // during teardown.
                    this.watcher.EnableRaisingEvents = false;

                    this.watcher.Created -= this.watcher_FileEventInternal;
                    this.watcher.Changed -= this.watcher_FileEventInternal;
                    this.watcher.Deleted -= this.watcher_FileEventInternal;
                    this.watcher.Renamed -= this.watcher_RenamedEventInternal;

                    this.watcher.Dispose();

                    this.watcher = null;
                }

                if (this.directoryWatcher != null)
                {
                    this.directoryWatcher.EnableRaisingEvents = false;

                    this.directoryWatcher.Renamed -= this.watcher_RenamedEventInternal;

                    this.directoryWatcher.Dispose();

                    this.directoryWatcher = null;
                }
            }
        }

        private void watcher_FileEventInternal(object sender, FileSystemEventArgs e)
        {
            lock (this.lockObject)
            {
                // The null check drops events that were queued before Stop ran. The path check is
                // needed because the name filter also matches in subdirectories; for example,
                // C:\a\x\t.txt would pass the filter.
                if (this.watcher != null &&
                    string.Compare(e.FullPath, this.path, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    OnChange();
                }
            }
        }

        /// <summary>
        /// Both watchers send renames here, so one rename of the file may be handled twice; this
        /// handler does not take the lock.
        /// </summary>
        private void watcher_RenamedEventInternal(object sender, RenamedEventArgs e)
        {
            // fires when the file or its directory is moved or renamed
            var oldDirEqual = string.Compare(e.OldFullPath, directory, StringComparison.OrdinalIgnoreCase) == 0;
            var newDirEqual = string.Compare(e.FullPath, directory, StringComparison.OrdinalIgnoreCase) == 0;

            // The directory cases also require the file to exist under the new name, while the
            // file cases accept any rename away from or onto the exact path.
            if (
                // directory renamed away, file present in the renamed directory
                (oldDirEqual && File.Exists(Path.Combine(e.FullPath, filename))        
                ||
                // directory renamed into place, file present in it
                newDirEqual && File.Exists(Path.Combine(e.FullPath, filename))
                || 
                // existing file renamed, or another file renamed onto it
                string.Compare(e.OldFullPath, path, StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare(e.FullPath, path, StringComparison.OrdinalIgnoreCase) == 0))
            {
                OnChange();
            }
        }

        private void OnChange()
        {
            // notify all that the file has changed
            this.changed(this, EventArgs.Empty);
        }
    }
}
