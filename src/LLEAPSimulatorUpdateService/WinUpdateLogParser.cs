using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LLEAPSimulatorUpdateService
{
    /// <summary>
    /// Reads a Windows Update log and counts its searches, downloads and installs.
    /// The log is Windows Update's WindowsUpdate.log: one tab-separated line per entry with date, time, process id,
    /// thread id, component (Agent, DnldMgr, Handler, Report...) and text, e.g. (tabs shown as spaces)
    ///   2026-01-12 10:15:02:123  996 1a3c Agent ** START **  Agent: Finding updates [CallerId = ...]
    ///   2026-01-12 10:15:30:456  996 1a3c Agent   * Found 2 updates and 85 categories in search; ...
    ///   2026-01-12 10:15:31:001  996 1a3c DnldMgr ***********  DnldMgr: New download job [UpdateId = {...}.201]  ***********
    ///   2026-01-12 10:16:02:010  996 1a3c Report REPORT EVENT: {...} ... 162 [AGENT_DOWNLOAD_SUCCEEDED] ... Download succeeded.
    ///   2026-01-12 10:17:00:000  996 1a3c Agent ** START **  Agent: Installing updates [CallerId = ...]
    ///   2026-01-12 10:17:01:000  996 1a3c Report REPORT EVENT: {...} ... 182 [AGENT_INSTALLING_STARTED] ... Installation Started: Windows has started installing the following update: Title
    ///   2026-01-12 10:17:40:000  996 1a3c Report REPORT EVENT: {...} ... 183 [AGENT_INSTALLING_SUCCEEDED] ... Installation Successful: ...
    /// </summary>
    public class WinUpdateLogParser
    {
        private const string InstallStartedText = "the following update: ";

        private static readonly Regex FoundRegex = new Regex(@"^\*\s*Found (\d+) updates");
        private static readonly Regex ReportEventRegex = new Regex(@"\[(AGENT_[A-Z_]+)\]");

        private int _downloadsStarted;
        private int _downloadsSucceeded;
        private int _downloadsFailed;
        private int _installIndex;
        private int _installed;
        private string _installName;

        /// <summary>Searches started and not yet ended.</summary>
        public int NumCurrentSearches { get; private set; }

        /// <summary>Updates found by the last search that ended.</summary>
        public int UpdatesFound { get; private set; }

        /// <summary>
        /// Reads the first fraction (0 to 1) of the log's lines, as much as has been written when following a
        /// running pass, and counts from the start of the log again.
        /// </summary>
        public void Parse(string path, float fraction)
        {
            NumCurrentSearches = 0;
            UpdatesFound = 0;
            _downloadsStarted = 0;
            _downloadsSucceeded = 0;
            _downloadsFailed = 0;
            _installIndex = -1;
            _installed = 0;
            _installName = null;

            string[] lines;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                lines = reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            }

            foreach (var line in lines.Take((int)(lines.Length * fraction)))
            {
                ParseLine(line);
            }
        }

        private void ParseLine(string line)
        {
            var fields = line.Split('\t');
            if (fields.Length < 6)
            {
                return;
            }
            var component = fields[4].Trim();
            var text = string.Join("\t", fields.Skip(5)).Trim();

            if (component == "Agent")
            {
                if (text.StartsWith("** START **") && text.Contains("Agent: Finding updates"))
                {
                    NumCurrentSearches++;
                }
                else if (text.StartsWith("**  END  **") && text.Contains("Agent: Finding updates"))
                {
                    NumCurrentSearches = Math.Max(0, NumCurrentSearches - 1);
                }
                else if (text.StartsWith("** START **") && text.Contains("Agent: Installing updates"))
                {
                    _installIndex = -1;
                    _installName = null;
                }
                else if (text.StartsWith("**  END  **") && text.Contains("Agent: Installing updates"))
                {
                    _installName = null;
                }
                else
                {
                    var found = FoundRegex.Match(text);
                    if (found.Success)
                    {
                        UpdatesFound = int.Parse(found.Groups[1].Value);
                    }
                }
            }
            else if (component == "DnldMgr" && text.Contains("DnldMgr: New download job"))
            {
                _downloadsStarted++;
            }
            else if (component == "Report" && text.StartsWith("REPORT EVENT:"))
            {
                var reportEvent = ReportEventRegex.Match(text);
                switch (reportEvent.Success ? reportEvent.Groups[1].Value : null)
                {
                    case "AGENT_DOWNLOAD_SUCCEEDED":
                        _downloadsSucceeded++;
                        break;
                    case "AGENT_DOWNLOAD_FAILED":
                        _downloadsFailed++;
                        break;
                    case "AGENT_INSTALLING_STARTED":
                        _installIndex++;
                        var at = text.IndexOf(InstallStartedText, StringComparison.Ordinal);
                        _installName = at < 0 ? null : text.Substring(at + InstallStartedText.Length).Trim();
                        break;
                    case "AGENT_INSTALLING_SUCCEEDED":
                        _installed++;
                        break;
                }
            }
        }

        /// <summary>Download jobs started.</summary>
        public int CountDownloads()
        {
            return _downloadsStarted;
        }

        /// <summary>Download jobs started that have neither succeeded nor failed yet.</summary>
        public int CountDownloadsInProgress()
        {
            return Math.Max(0, _downloadsStarted - _downloadsSucceeded - _downloadsFailed);
        }

        /// <summary>Downloads that succeeded.</summary>
        public int CountDownloadsDone()
        {
            return _downloadsSucceeded;
        }

        /// <summary>Index, in the last install run, of the update whose installation started last; -1 before the first.</summary>
        public int GetCurrentInstallIndex()
        {
            return _installIndex;
        }

        /// <summary>Updates installed successfully.</summary>
        public int CountInstalled()
        {
            return _installed;
        }

        /// <summary>Title of the update being installed; null when no install runs.</summary>
        public string GetCurrentInstallName()
        {
            return _installName;
        }
    }
}
