/*
 * Derives a document group and name for a tracked application from its window title, using
 * tab-separated rules from a local and a common rules file. The rules are read lazily on first
 * lookup and joined with the local entries first. A watcher on the local file clears them on
 * change, so the next lookup rereads both files. For each rule whose process name matches, a title
 * pattern yields the group and an optional document pattern yields the name; the first rule giving
 * a non-empty group wins. A recent-file cache and a jump-list retriever can short-circuit or
 * refine that result.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.DoNotCache, CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        /// <summary>
        /// Guards the rules, the cache and the watcher, which are touched from GetDocument, Dispose
        /// and the watcher's change callback.
        /// </summary>
        private readonly object _syncLock = new object();
        private readonly string m_commonRulesDir;
        private readonly string m_localRulesDir;
        private readonly JumpListRecentFileRetriever m_jumpListRecentFileRetriever;
        private readonly RecentFileCache m_recentFileCache;

        private CustomTitleFileWatcher m_watcher;
        private string m_localRulesFile;
        private string m_commonRulesFile;
        /// <summary>
        /// Null means not yet loaded or cleared by a change to the local file; the Rules getter
        /// rebuilds it on demand.
        /// </summary>
        private RuleEntry[] m_rules;

        private string LocalRulesFile
        {
            get
            {
                if (m_localRulesFile == null)
                {
                    // The path must be stored before InitializeWatcher runs, because that method
                    // reads LocalRulesFile again and would otherwise recurse.
                    m_localRulesFile = GetLocalRulesFilePath();
                    InitializeWatcher();
                }

                return m_localRulesFile;
            }
        }

        /// <summary>
        /// The common file has no watcher of its own, so edits to it are picked up only when a
        /// local-file change clears the rules.
        /// </summary>
        private string CommonRulesFile => m_commonRulesFile ?? (m_commonRulesFile = GetCommonRulesFilePath());

        private RuleEntry[] Rules
        {
            get
            {
                if (m_rules == null)
                {
                    // ReadRules returns an empty array on any failure, so after this line the
                    // array is never null.
                    m_rules = ReadRules(LocalRulesFile).Union(ReadRules(CommonRulesFile)).ToArray();
                }

                return m_rules;
            }
        }

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(m_commonRulesDir, Constants.CustomTitleCommonFileName);
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(m_localRulesDir, Constants.CustomTitleLocalFileName);
        }

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            m_commonRulesDir = commonRulesDir;
            m_localRulesDir = localRulesDir;
            m_jumpListRecentFileRetriever = jumpListRecentFileRetriever;

            m_recentFileCache = new RecentFileCache();
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (_syncLock)
            {
                if (Rules != null)
                {
                    // A cached result is returned before any rule is evaluated.
                    var cachedDocument = m_recentFileCache.GetOrClearFromCache(application);
                    if (cachedDocument != null)
                    {
                        return cachedDocument;
                    }

                    string groupName;
                    string fileName;

                    // Process names match case-insensitively under the current culture, and rules
                    // are tried in order, local before common.
                    foreach (var rule in Rules.Where(entry => string.Equals(application.ProcessName, entry.ProcessName, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        // Reset per rule so values from an earlier, rejected rule cannot carry
                        // over.
                        groupName = "";
                        fileName = "";

                        // With a replacement, the title is rewritten by Regex.Replace; for title
                        // "Report.docx - Word", pattern "(.*) - Word" and replacement "$1", the
                        // group becomes "Report.docx". A title with no match rejects the rule.
                        if (rule.TitleReplacement != null)
                        {
                            if (!TryGetMatch(application.WindowTitle, rule.TitlePattern, rule.TitleReplacement, out groupName))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // Without a replacement, the group is the first capture group whose
                            // trimmed text is non-empty; no match or no capture group leaves it
                            // empty, and the rule is rejected below.
                            var match = Regex.Match(application.WindowTitle, rule.TitlePattern);
                            if (match.Success && (match.Groups.Count >= 2))
                            {
                                for (var i = 1; i < match.Groups.Count; i++)
                                {
                                    groupName = match.Groups[i].ToString().Trim();
                                    if (!string.IsNullOrEmpty(groupName))
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                        // The document name follows the same two paths; with no document pattern
                        // it simply equals the group.
                        if (rule.DocumentPattern != null)
                        {
                            if (rule.DocumentReplacement != null)
                            {
                                if (!TryGetMatch(application.WindowTitle, rule.DocumentPattern, rule.DocumentReplacement, out fileName))
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                var match = Regex.Match(application.WindowTitle, rule.DocumentPattern);
                                if (match.Success && (match.Groups.Count >= 2))
                                {
                                    for (var i = 1; i < match.Groups.Count; i++)
                                    {
                                        fileName = match.Groups[i].ToString().Trim();
                                        if (!string.IsNullOrEmpty(fileName))
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            fileName = groupName;
                        }

                        // An empty group rejects this rule and moves on to the next matching one.
                        if (!string.IsNullOrEmpty(groupName))
                        {
                            DocumentInfo documentInfo;
                            if (m_jumpListRecentFileRetriever.IsEnabled)
                            {
                                // The retriever returns a real file path, or null, and whether it
                                // came from disk; a null path falls back to the title-derived
                                // name.
                                var (realDocumentName, isFromDisk) = m_jumpListRecentFileRetriever.GetRecentFilePathDocument(groupName, application.ProcessId!.Value);

                                documentInfo = new DocumentInfo
                                {
                                    DocumentGroupName = groupName,
                                    DocumentName = realDocumentName ?? fileName,
                                    DocumentType = "F"
                                };

                                if (isFromDisk)
                                {
                                    // A jump-list result is cached only when it came from disk and
                                    // either a real path was found or the retry check returns
                                    // true.
                                    if ((realDocumentName != null) || m_recentFileCache.CheckJumpListFileRetryExceeded(true))
                                    {
                                        m_recentFileCache.Cache(application, documentInfo);
                                    }
                                }
                            }
                            else
                            {
                                documentInfo = new DocumentInfo
                                {
                                    DocumentGroupName = groupName,
                                    DocumentName = fileName,
                                    DocumentType = "F"
                                };
                                // Without the jump list, every successful result is cached.
                                m_recentFileCache.Cache(application, documentInfo);
                            }

                            return documentInfo;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Counts matches through the evaluator, so it returns false when the pattern never
        /// matches. Result is the whole title, with each match replaced by resultExpression's
        /// substitutions such as "$1" expanded.
        /// </summary>
        private bool TryGetMatch(string windowTitle, string inputExpression, string resultExpression, out string result)
        {
            var index = 0;
            result = Regex.Replace(windowTitle, inputExpression, match =>
            {
                index++;
                return match.Result(resultExpression);
            });
            return index > 0;
        }

        public void Dispose()
        {
            // Taken under the lock so a change callback or lookup cannot race with stopping the
            // watcher.
            lock (_syncLock)
            {
                DisposeWatcher();
            }
        }

        private void InitializeWatcher()
        {
            // Failures are only logged, so lookups still work but the rules will not reload when
            // the local file changes.
            try
            {
                // Stops any earlier watcher before a new one is attached.
                DisposeWatcher();

                m_watcher = new CustomTitleFileWatcher(LocalRulesFile);
                m_watcher.Changed += RulesChanged;
                m_watcher.Start();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        private void DisposeWatcher()
        {
            if (m_watcher != null)
            {
                m_watcher.Stop();
                m_watcher.Changed -= RulesChanged;
                m_watcher = null;
            }
        }

        private void RulesChanged(object sender, EventArgs e)
        {
            lock (_syncLock)
            {
                // Only clears the rules; both files are reread lazily on the next lookup, and the
                // watcher is kept because the local path stays set.
                m_rules = null;
            }
        }

        /// <summary>
        /// Each line not starting with "#" and having a tab after its first character is one rule.
        /// Columns are 0 process name, 1 title pattern, 4 document pattern, 6 document replacement
        /// and 7 title replacement; columns 2, 3 and 5 are ignored.
        /// </summary>
        private static RuleEntry[] ReadRules(string filePath)
        {
            try
            {
                var text = "";
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    // A missing file leaves text empty, which yields no rules rather than an
                    // error.
                    if (File.Exists(filePath))
                    {
                        text = File.ReadAllText(filePath, Encoding.UTF8);
                    }
                });
                return text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(line => !line.StartsWith("#") && line.IndexOf('\t') > 0)
                    .Select(line =>
                    {
                        var cols = line.Split('\t');
                        return new RuleEntry
                        {
                            ProcessName = cols[0].Trim(),
                            TitlePattern = cols[1].Trim(),
                            DocumentPattern = GetFieldOrNull(cols, 4),
                            TitleReplacement = GetFieldOrNull(cols, 7),
                            DocumentReplacement = GetFieldOrNull(cols, 6),
                        };
                    })
                    .ToArray();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                // Any read or parse error gives an empty rule set, so lookups return null instead
                // of throwing.
                return new RuleEntry[0];
            }
        }

        internal static string GetFieldOrNull(string[] columns, int index)
        {
            // Returns the trimmed cell, or null when the column is absent, null or blank; for
            // columns ["a", "b", " "], index 2 and index 5 both give null.
            return (columns.Length > index) ? columns[index]?.Trim() is { } cell && !string.IsNullOrEmpty(cell) ? cell : null : null;
        }

        /// <summary>
        /// One parsed rule line; null pattern or replacement fields mean that column was absent or
        /// blank.
        /// </summary>
        private class RuleEntry
        {
            public string ProcessName { get; set; }
            public string TitlePattern { get; set; }
            public string DocumentPattern { get; set; }
            public string TitleReplacement { get; set; }
            public string DocumentReplacement { get; set; }
        }
    }
}
