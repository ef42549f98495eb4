using System;

namespace LLEAPSimulatorUpdateService
{
    /// <summary>
    /// Reads a Windows Update log and counts its searches, downloads and installs.
    /// </summary>
    public class WinUpdateLogParser
    {
        public int NumCurrentSearches { get; private set; }

        public int UpdatesFound { get; private set; }

        public void Parse(string path, float fraction)
        {
            throw new NotImplementedException("Comes with the [winupdate] issue");
        }

        public int CountDownloads()
        {
            throw new NotImplementedException("Comes with the [winupdate] issue");
        }

        public int CountDownloadsInProgress()
        {
            throw new NotImplementedException("Comes with the [winupdate] issue");
        }

        public int CountDownloadsDone()
        {
            throw new NotImplementedException("Comes with the [winupdate] issue");
        }

        public int GetCurrentInstallIndex()
        {
            throw new NotImplementedException("Comes with the [winupdate] issue");
        }

        public int CountInstalled()
        {
            throw new NotImplementedException("Comes with the [winupdate] issue");
        }

        public string GetCurrentInstallName()
        {
            throw new NotImplementedException("Comes with the [winupdate] issue");
        }
    }
}
