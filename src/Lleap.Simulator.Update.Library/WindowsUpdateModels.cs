using System;
using System.Collections.Generic;

namespace Lleap.Simulator.Update.Library
{
    public class WindowsUpdateItemDownload
    {
        public string url { get; set; }
    }

    /// <summary>
    /// One available Windows update (winupdates_available.json).
    /// </summary>
    public class WindowsUpdateItem
    {
        public WindowsUpdateItem()
        {
            supersedes = new List<string>();
            bundles = new List<WindowsUpdateItem>();
            downloads = new List<WindowsUpdateItemDownload>();
        }

        public string title { get; set; }

        /// <summary>Download size in bytes.</summary>
        public long size { get; set; }

        public bool is_downloaded { get; set; }

        public string description { get; set; }

        public string id { get; set; }

        /// <summary>Ids of the updates that this one supersedes.</summary>
        public List<string> supersedes { get; set; }

        public List<WindowsUpdateItem> bundles { get; set; }

        public List<WindowsUpdateItemDownload> downloads { get; set; }
    }

    /// <summary>
    /// Result of a check for Windows updates (winupdates_available.json): when it was made, the updates found, or the error.
    /// </summary>
    public class WindowsUpdates
    {
        public WindowsUpdates()
        {
            date_checked = DateTime.Now;
            available = new List<WindowsUpdateItem>();
        }

        /// <summary>When the check was made (kept in the file, so that a summary read later still gives it).</summary>
        public DateTime date_checked { get; set; }

        public List<WindowsUpdateItem> available { get; set; }

        public string error { get; set; }
    }

    public class WindowsUpdateItemInstallResult
    {
        public string title { get; set; }

        public string id { get; set; }

        public bool success { get; set; }
    }

    /// <summary>
    /// Results of the last pass of installing Windows updates (winupdates_last_pass.json).
    /// </summary>
    public class WindowsUpdateInstallResults
    {
        public WindowsUpdateInstallResults()
        {
            items = new List<WindowsUpdateItemInstallResult>();
        }

        public List<WindowsUpdateItemInstallResult> items { get; set; }
    }

    /// <summary>
    /// Short form of a WindowsUpdates for api/status: when the check was made, how many updates, their titles and total size.
    /// </summary>
    public class AvailableWindowsUpdatesSummary
    {
        public AvailableWindowsUpdatesSummary()
        {
            date_checked = DateTime.Now;
            titles = new List<string>();
        }

        public AvailableWindowsUpdatesSummary(WindowsUpdates updates)
            : this()
        {
            if (updates == null)
            {
                return;
            }

            date_checked = updates.date_checked;
            error = updates.error;
            if (updates.available != null)
            {
                foreach (var item in updates.available)
                {
                    if (item == null)
                    {
                        continue;
                    }
                    count++;
                    total_size += item.size;
                    titles.Add(item.title);
                }
            }
        }

        public DateTime date_checked { get; set; }

        public int count { get; set; }

        /// <summary>Sum of the updates' sizes in bytes.</summary>
        public long total_size { get; set; }

        public List<string> titles { get; set; }

        /// <summary>The error of the check, if it failed.</summary>
        public string error { get; set; }
    }

    /// <summary>
    /// Progress of a running Windows Update pass.
    /// </summary>
    public class RunningWindowsUpdatesSummary
    {
        public string current_update_installing { get; set; }

        public bool downloading { get; set; }

        public bool installing { get; set; }

        public bool repairing { get; set; }

        public bool searching { get; set; }

        public int progress { get; set; }
    }

    /// <summary>
    /// Answer of api/windows-update/status.
    /// </summary>
    public class WindowsUpdateStatusDto
    {
        /// <summary>The AUOptions policy value; null when not set.</summary>
        public Lleap.Simulator.Update.Library.Enums.AUOptions? AUOptions { get; set; }
    }
}
