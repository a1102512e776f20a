using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = default(DocumentCacheOption), CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        private readonly object _lock = new object();
        private readonly string commonRulesDir;
        private readonly string localRulesDir;

        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly RecentFileCache cache;

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(commonRulesDir, StringTable.GetString(20130));
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(localRulesDir, StringTable.GetString(20279));
        }

        private CustomTitleFileWatcher localRulesFileWatcher;

        private string _localRulesFilePath;
        private string _commonRulesFilePath;
        private string localRulesFilePath
        {
            get
            {
                if (_localRulesFilePath is null)
                {
                    _localRulesFilePath = GetLocalRulesFilePath();
                    // Reading the local path for the first time also starts the watcher, so the
                    // watcher exists only after Rules has been built once. Only the local file is
                    // watched; edits to the common file are not picked up until the local file
                    // changes.
                    StartWatchingFile();
                }
                return _localRulesFilePath;
            }
        }
        private string commonRulesFilePath { get => _commonRulesFilePath ??= GetCommonRulesFilePath(); }

        private TitleRule[] rules;

        private TitleRule[] Rules
        {
            get
            {
                // Rules are built once and reused until the local file's watcher clears the field.
                // Local rules come first, so when both files hold a rule for the same process, the
                // local one is tried first; Union also drops duplicate rule objects by reference
                // only, so identical lines from both files are both kept.
                return rules ??= GetRules(localRulesFilePath).Union(GetRules(commonRulesFilePath)).ToArray();
            }

        }

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            this.commonRulesDir = commonRulesDir;
            this.localRulesDir = localRulesDir;
            this.cache = new RecentFileCache();
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (_lock)
            {
                if (Rules is not null)
                {
                    DocumentInfo cachedDocumentInfo = cache.GetOrClearFromCache(application);
                    if (cachedDocumentInfo is not null)
                    {
                        return cachedDocumentInfo;
                    }
                    // Rules are tried in order for the matching process; the first one that yields
                    // a non-empty group name wins, and later rules are skipped.
                    foreach (TitleRule rule in Rules.Where(r => string.Equals(application.ProcessName, r.ProcessName, StringComparison.CurrentCulture)))
                    {
                        string groupName = "";
                        string documentName = "";

                        // get groupName
                        if (rule.TitleReplacement is not null)
                        {
                            // With a replacement, a title that the pattern does not match fails
                            // the rule, while a match that leaves an empty result does not; that
                            // case falls through to the empty group check below.
                            if (!TryReplaceByRegex(application.WindowTitle, rule.TitlePattern, rule.TitleReplacement, out groupName))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            Match matchName = Regex.Match(application.WindowTitle, rule.TitlePattern);
                            if (matchName.Success && matchName.Groups.Count >= 2)
                            {
                                // Without a replacement, the first non-empty captured group,
                                // trimmed, is used. For example "(a)?(b)" on "b" skips group 1 and
                                // gives "b". A pattern with no capture groups leaves the group
                                // name empty, so the rule never matches.
                                for (int i = 1; i < matchName.Groups.Count; i++)
                                {
                                    groupName = matchName.Groups[i].ToString().Trim();
                                    if (!string.IsNullOrEmpty(groupName))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        // get documentName
                        if (rule.DocumentPattern is not null)
                        {
                            if (rule.DocumentReplacement is not null)
                            {
                                if (!TryReplaceByRegex(application.WindowTitle, rule.DocumentPattern, rule.DocumentReplacement, out documentName))
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                Match matchName = Regex.Match(application.WindowTitle, rule.DocumentPattern);
                                if (matchName.Success && matchName.Groups.Count >= 2)
                                {
                                    for (int i = 1; i < matchName.Groups.Count; i++)
                                    {
                                        documentName = matchName.Groups[i].ToString().Trim();
                                        if (!string.IsNullOrEmpty(documentName))
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // With no document pattern, the document name falls back to the group
                            // name.
                            documentName = groupName;
                        }
 
                        if (!string.IsNullOrEmpty(groupName))
                        {
                            if (jumpListRecentFileRetriever.IsEnabled)
                            {
                                // ProcessId must have a value here; the null-forgiving operator
                                // throws if it does not.
                                var (path, shouldCache) = jumpListRecentFileRetriever.GetRecentFilePathDocument(groupName, application.ProcessId!.Value);
                                // A recent file path, when found, takes the place of the name
                                // built from the title.
                                cachedDocumentInfo = new DocumentInfo { DocumentGroupName = groupName, DocumentName = path ?? documentName, DocumentType = StringTable.GetString(20433) };

                                if (shouldCache)
                                {
                                    // Cache the path name only if it exists, or once the retries to get a path from a jumplist are exceeded.
                                    if (path is not null || cache.CheckJumpListFileRetryExceeded(true))
                                    {
                                        cache.Cache(application, cachedDocumentInfo);
                                    }
                                }
                            }
                            else
                            {
                                cachedDocumentInfo = new DocumentInfo { DocumentGroupName = groupName, DocumentName = documentName, DocumentType = StringTable.GetString(20433) };
                                cache.Cache(application, cachedDocumentInfo);
                            }
                            return cachedDocumentInfo;
                        }
                    }
                }
                return null;
            }
        }

        private bool TryReplaceByRegex(string input, string pattern, string replacement, out string output)
        {
            int count = 0;
            output = Regex.Replace(input, pattern, m =>
                {
                    count++;
                    return m.Result(replacement);
                });
            return count > 0;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                StopWatchingFile();
            }
        }

        private void StartWatchingFile()
        {
            try
            {
                // This replaces any existing watcher so that handlers never pile up. A failure to
                // start is only logged, and the rules then stay cached until the process restarts.
                StopWatchingFile();
                localRulesFileWatcher = new CustomTitleFileWatcher(localRulesFilePath);
                localRulesFileWatcher.Changed += localRulesFileWatcher_Changed;
                localRulesFileWatcher.Start();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private void StopWatchingFile()
        {
            if (localRulesFileWatcher is not null)
            {
                localRulesFileWatcher.Changed -= localRulesFileWatcher_Changed;
                localRulesFileWatcher.Stop();
                localRulesFileWatcher = null;
            }
        }

        private void localRulesFileWatcher_Changed(object source, EventArgs e)
        {
            lock (_lock)
            {
                // Clearing under the same lock as GetDocument means the next lookup rebuilds the
                // rules from disk, and a lookup already under way finishes with the old set.
                rules = null;
            }
        }

        private static TitleRule[] GetRules(string filePath)
        {
            try
            {
                string rulesFileContents = "";
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    // A missing file gives an empty rule set rather than an error.
                    if (File.Exists(filePath))
                    {
                        rulesFileContents = File.ReadAllText(filePath, Encoding.UTF8);
                    }
                });

                string[] splitString = new[] { Environment.NewLine };
                // Lines starting with the comment marker are skipped, and a line needs a tab after
                // its first character, so every kept line has at least two fields.
                IEnumerable<string> ruleLines = rulesFileContents.Split(splitString, StringSplitOptions.RemoveEmptyEntries).Where(s => !s.StartsWith(StringTable.GetString(20022)) && s.IndexOfAny(new[] { '\t' }) > 0);
                return ruleLines.Select((string p) =>
                {
                    // The fields are tab-separated: 0 is the process, 1 the title pattern, 4 the
                    // document pattern, 6 the document replacement, and 7 the title replacement.
                    // The other columns are not read here.
                    string[] fields = p.Split('\t', StringSplitOptions.None);
                    return new TitleRule()
                    {
                        ProcessName = fields[0].Trim(),
                        TitlePattern = fields[1].Trim(),
                        DocumentPattern = GetTrimmedPart(fields, 4),
                        TitleReplacement = GetTrimmedPart(fields, 7),
                        DocumentReplacement = GetTrimmedPart(fields, 6),
                    };
                }).ToArray();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return new TitleRule[0];
            }
        }

        private class TitleRule
        {
            public string ProcessName { get; set; }
            public string TitlePattern { get; set; }
            public string DocumentPattern { get; set; }
            public string TitleReplacement { get; set; }
            public string DocumentReplacement { get; set; }
        }

        internal static string GetTrimmedPart(string[] parts, int index)
        {
            // Returns null for a missing, null or blank field, so that callers can tell "not set"
            // apart from a given value with a plain null check.
            var part = parts.Length > index ? parts[index]?.Trim() : null;
            return string.IsNullOrEmpty(part) ? null : part;
        }
    }
}
