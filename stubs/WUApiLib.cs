// Stand-in for the Windows Update Agent's COM interop (WUApiLib, the type library of Windows' wuapi.dll),
// which only exists on Windows. Only the members that WindowsUpdateManager calls are here; ICategory,
// ICategoryCollection, IDownloadCompletedCallback, IDownloadJob and IDownloadProgress come from
// src/WUApiLib/WUApi.cs.
//
// The updates that "Windows Update" offers are kept by the Windows host stand-in in a JSON file:
//   $WUA_CATALOG, or else wua_catalog.json in $LLEAP_HOST (or, without LLEAP_HOST, beside the exe).
// A missing file means no updates. The file holds an array of updates:
//   [
//     {
//       "id": "5a7c...", "title": "...", "description": "...", "size": 123456,
//       "installed": false, "downloaded": false, "eula_accepted": true,
//       "result_code": "orcSucceeded", "hresult": "0x0", "reboot_required": false,
//       "supersedes": [ "id", ... ], "download_urls": [ "http://...", ... ],
//       "categories": [ { "id": "...", "name": "..." } ], "bundled": [ { nested update }, ... ]
//     }
//   ]
// (the last four are optional; a missing flag is false, a missing "result_code" orcSucceeded; "result_code"
// is an OperationResultCode name or number, "hresult" a number or a "0x..." string).
// Search takes criteria "Name=0|1 AND ..." over IsInstalled and IsPresent (present = installed here) and
// returns the top-level entries that match. Downloading marks updates (and their bundled ones)
// "downloaded"; installing takes the update's result_code, hresult and reboot_required and marks it (and
// its bundled updates) "installed" when the result code is a success; AcceptEula sets "eula_accepted".
// Every change is written back to the file at once. Jobs run on a worker thread and call the completion
// callback objects when these implement the callback interfaces.

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WUApiLib
{
    public enum OperationResultCode
    {
        orcNotStarted = 0,
        orcInProgress = 1,
        orcSucceeded = 2,
        orcSucceededWithErrors = 3,
        orcFailed = 4,
        orcAborted = 5
    }

    public interface IUpdateIdentity
    {
        string UpdateID { get; }
    }

    public interface IUpdateDownloadContent
    {
        string DownloadUrl { get; }
    }

    public interface IUpdateDownloadContentCollection : IEnumerable
    {
    }

    public class StringCollection : IEnumerable
    {
        private readonly List<string> _items = new List<string>();

        internal StringCollection(IEnumerable<string> items)
        {
            if (items != null)
            {
                _items.AddRange(items);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public interface IUpdate
    {
        string Title { get; }
        string Description { get; }
        bool IsInstalled { get; }
        bool IsDownloaded { get; }
        bool EulaAccepted { get; }
        void AcceptEula();
        decimal MinDownloadSize { get; }
        decimal MaxDownloadSize { get; }
        UpdateCollection BundledUpdates { get; }
        IUpdateIdentity Identity { get; }
        StringCollection SupersededUpdateIDs { get; }
        IUpdateDownloadContentCollection DownloadContents { get; }
        ICategoryCollection Categories { get; }
    }

    public class UpdateCollection : IEnumerable
    {
        private readonly List<IUpdate> _items = new List<IUpdate>();

        public IUpdate this[int index]
        {
            get { return _items[index]; }
            set { _items[index] = value; }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public int Add(IUpdate update)
        {
            _items.Add(update);
            return _items.Count - 1;
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public interface ISearchResult
    {
        UpdateCollection Updates { get; }
    }

    public interface IUpdateSearcher
    {
        bool Online { get; set; }
        ISearchResult Search(string criteria);
    }

    public interface IDownloadResult
    {
        OperationResultCode ResultCode { get; }
    }

    public interface IUpdateDownloader
    {
        UpdateCollection Updates { get; set; }
        IDownloadJob BeginDownload(object onProgressChanged, object onCompleted, object state);
        IDownloadResult EndDownload(IDownloadJob job);
    }

    public interface IInstallationProgress
    {
        int PercentComplete { get; }
    }

    public interface IInstallationJob
    {
        bool IsCompleted { get; }
        IInstallationProgress GetProgress();
    }

    public interface IInstallationResult
    {
        OperationResultCode ResultCode { get; }
        int HResult { get; }
        bool RebootRequired { get; }
    }

    public interface IUpdateInstaller
    {
        UpdateCollection Updates { get; set; }
        IInstallationJob BeginInstall(object onProgressChanged, object onCompleted, object state);
        IInstallationResult EndInstall(IInstallationJob job);
    }

    public interface IDownloadProgressChangedCallbackArgs
    {
    }

    public interface IDownloadCompletedCallbackArgs
    {
    }

    public interface IInstallationProgressChangedCallbackArgs
    {
    }

    public interface IInstallationCompletedCallbackArgs
    {
    }

    public interface IDownloadProgressChangedCallback
    {
        void Invoke(IDownloadJob downloadJob, IDownloadProgressChangedCallbackArgs callbackArgs);
    }

    public interface IInstallationProgressChangedCallback
    {
        void Invoke(IInstallationJob installationJob, IInstallationProgressChangedCallbackArgs callbackArgs);
    }

    public interface IInstallationCompletedCallback
    {
        void Invoke(IInstallationJob installationJob, IInstallationCompletedCallbackArgs callbackArgs);
    }

    public class UpdateSession
    {
        public IUpdateSearcher CreateUpdateSearcher()
        {
            return new UpdateSearcher();
        }

        public IUpdateDownloader CreateUpdateDownloader()
        {
            return new UpdateDownloader();
        }

        public IUpdateInstaller CreateUpdateInstaller()
        {
            return new UpdateInstaller();
        }
    }

    // The catalog file and its entries.

    internal class CatalogEntry
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("installed")]
        public bool Installed { get; set; }

        [JsonProperty("downloaded")]
        public bool Downloaded { get; set; }

        [JsonProperty("eula_accepted")]
        public bool EulaAccepted { get; set; }

        [JsonProperty("result_code")]
        public OperationResultCode ResultCode { get; set; } = OperationResultCode.orcSucceeded;

        [JsonProperty("hresult")]
        public string HResult { get; set; }

        [JsonProperty("reboot_required")]
        public bool RebootRequired { get; set; }

        [JsonProperty("supersedes", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Supersedes { get; set; }

        [JsonProperty("download_urls", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> DownloadUrls { get; set; }

        [JsonProperty("categories", NullValueHandling = NullValueHandling.Ignore)]
        public List<CatalogCategory> Categories { get; set; }

        [JsonProperty("bundled", NullValueHandling = NullValueHandling.Ignore)]
        public List<CatalogEntry> Bundled { get; set; }

        public int HResultValue()
        {
            var text = (HResult ?? "").Trim();
            if (text.Length == 0)
            {
                return 0;
            }
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return unchecked((int)Convert.ToUInt32(text.Substring(2), 16));
            }
            return unchecked((int)long.Parse(text));
        }
    }

    internal class CatalogCategory
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    internal static class Catalog
    {
        private static readonly object _lock = new object();

        public static string FilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("WUA_CATALOG");
                if (!string.IsNullOrEmpty(path))
                {
                    return path;
                }
                var host = Environment.GetEnvironmentVariable("LLEAP_HOST") ?? AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(host, "wua_catalog.json");
            }
        }

        public static List<CatalogEntry> Load()
        {
            lock (_lock)
            {
                return Read();
            }
        }

        // Applies a change to an entry (and to every entry bundled in it when withBundled is set), both to
        // the given copy and to the file, which is written back.
        public static void Change(CatalogEntry entry, bool withBundled, Action<CatalogEntry> change)
        {
            lock (_lock)
            {
                var entries = Read();
                var stored = Find(entries, entry.Id);
                if (stored == null)
                {
                    throw new COMException("Update " + entry.Id + " is not in the catalog " + FilePath, unchecked((int)0x80240024));
                }
                Apply(stored, withBundled, change);
                Apply(entry, withBundled, change);
                var settings = new JsonSerializerSettings { Formatting = Formatting.Indented };
                settings.Converters.Add(new StringEnumConverter());
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(entries, settings));
            }
        }

        private static void Apply(CatalogEntry entry, bool withBundled, Action<CatalogEntry> change)
        {
            change(entry);
            if (withBundled && entry.Bundled != null)
            {
                foreach (var bundled in entry.Bundled)
                {
                    Apply(bundled, true, change);
                }
            }
        }

        private static List<CatalogEntry> Read()
        {
            var path = FilePath;
            if (!File.Exists(path))
            {
                return new List<CatalogEntry>();
            }
            return JsonConvert.DeserializeObject<List<CatalogEntry>>(File.ReadAllText(path)) ?? new List<CatalogEntry>();
        }

        private static CatalogEntry Find(IEnumerable<CatalogEntry> entries, string id)
        {
            foreach (var entry in entries)
            {
                if (entry.Id == id)
                {
                    return entry;
                }
                var bundled = entry.Bundled == null ? null : Find(entry.Bundled, id);
                if (bundled != null)
                {
                    return bundled;
                }
            }
            return null;
        }
    }

    // An update as read from the catalog; changes go to the catalog file and to this copy.
    internal class CatalogUpdate : IUpdate, IUpdateIdentity
    {
        public CatalogEntry Entry { get; }

        public CatalogUpdate(CatalogEntry entry)
        {
            Entry = entry;
        }

        public string Title
        {
            get { return Entry.Title; }
        }

        public string Description
        {
            get { return Entry.Description; }
        }

        public bool IsInstalled
        {
            get { return Entry.Installed; }
        }

        public bool IsDownloaded
        {
            get { return Entry.Downloaded; }
        }

        public bool EulaAccepted
        {
            get { return Entry.EulaAccepted; }
        }

        public void AcceptEula()
        {
            Catalog.Change(Entry, false, e => e.EulaAccepted = true);
        }

        public decimal MinDownloadSize
        {
            // Min and max both give the one catalog size here, while the agent's two values can
            // differ.
            get { return Entry.Size; }
        }

        public decimal MaxDownloadSize
        {
            get { return Entry.Size; }
        }

        public UpdateCollection BundledUpdates
        {
            get
            {
                var collection = new UpdateCollection();
                foreach (var bundled in Entry.Bundled ?? new List<CatalogEntry>())
                {
                    collection.Add(new CatalogUpdate(bundled));
                }
                return collection;
            }
        }

        public IUpdateIdentity Identity
        {
            get { return this; }
        }

        public string UpdateID
        {
            get { return Entry.Id; }
        }

        public StringCollection SupersededUpdateIDs
        {
            get { return new StringCollection(Entry.Supersedes); }
        }

        public IUpdateDownloadContentCollection DownloadContents
        {
            get { return new DownloadContentCollection(Entry.DownloadUrls); }
        }

        public ICategoryCollection Categories
        {
            get { return new CategoryCollection(Entry.Categories); }
        }
    }

    internal class DownloadContent : IUpdateDownloadContent
    {
        public DownloadContent(string url)
        {
            DownloadUrl = url;
        }

        public string DownloadUrl { get; }
    }

    internal class DownloadContentCollection : IUpdateDownloadContentCollection
    {
        private readonly List<IUpdateDownloadContent> _items;

        public DownloadContentCollection(IEnumerable<string> urls)
        {
            _items = (urls ?? new List<string>()).Select(u => (IUpdateDownloadContent)new DownloadContent(u)).ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    internal class Category : ICategory
    {
        public Category(CatalogCategory category)
        {
            Name = category.Name;
            CategoryID = category.Id;
        }

        public string Name { get; }

        public string CategoryID { get; }
    }

    internal class CategoryCollection : ICategoryCollection
    {
        private readonly List<ICategory> _items;

        public CategoryCollection(IEnumerable<CatalogCategory> categories)
        {
            _items = (categories ?? new List<CatalogCategory>()).Select(c => (ICategory)new Category(c)).ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    internal class SearchResult : ISearchResult
    {
        public SearchResult(UpdateCollection updates)
        {
            Updates = updates;
        }

        public UpdateCollection Updates { get; }
    }

    internal class UpdateSearcher : IUpdateSearcher
    {
        /// <summary>
        /// Online is stored but never read; the agent searches only its cached data when it is
        /// false.
        /// </summary>
        public bool Online { get; set; } = true;

        // Criteria: conditions "Name=value" joined by AND; IsInstalled and IsPresent (present = installed here).
        public ISearchResult Search(string criteria)
        {
            var conditions = new List<Func<CatalogEntry, bool>>();
            var parts = (criteria ?? "").Split(new[] { " AND ", " and " }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts.Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                var pair = part.Split('=');
                var name = pair[0].Trim();
                var value = pair.Length == 2 ? pair[1].Trim() : null;
                // Only IsInstalled and IsPresent with 0 or 1, joined by AND, pass here; the agent
                // also takes other criteria and OR, which this stub rejects with
                // WU_E_INVALID_CRITERIA.
                if (pair.Length != 2 || (value != "0" && value != "1")
                    || !(name.Equals("IsInstalled", StringComparison.OrdinalIgnoreCase) || name.Equals("IsPresent", StringComparison.OrdinalIgnoreCase)))
                {
                    // WU_E_INVALID_CRITERIA
                    throw new COMException("Unsupported search criteria: " + part, unchecked((int)0x80240032));
                }
                var wanted = value == "1";
                conditions.Add(e => e.Installed == wanted);
            }

            var updates = new UpdateCollection();
            foreach (var entry in Catalog.Load().Where(e => conditions.All(c => c(e))))
            {
                updates.Add(new CatalogUpdate(entry));
            }
            return new SearchResult(updates);
        }
    }

    internal static class Jobs
    {
        // The agent refuses an empty collection (WU_E_NO_UPDATE).
        public static List<CatalogUpdate> Checked(UpdateCollection updates)
        {
            if (updates == null || updates.Count == 0)
            {
                throw new COMException("There are no updates in the collection", unchecked((int)0x80240024));
            }
            return updates.Cast<CatalogUpdate>().ToList();
        }
    }

    internal class CallbackArgs : IDownloadProgressChangedCallbackArgs, IDownloadCompletedCallbackArgs,
        IInstallationProgressChangedCallbackArgs, IInstallationCompletedCallbackArgs
    {
    }

    internal class DownloadJob : IDownloadJob, IDownloadProgress, IDownloadResult
    {
        private volatile bool _isCompleted;

        public Task Work { get; set; }

        public UpdateCollection Updates { get; set; }

        public bool IsCompleted
        {
            get { return _isCompleted; }
            set { _isCompleted = value; }
        }

        public decimal TotalBytesDownloaded { get; set; }

        public decimal TotalBytesToDownload { get; set; }

        public OperationResultCode ResultCode { get; set; } = OperationResultCode.orcInProgress;

        public IDownloadProgress GetProgress()
        {
            return this;
        }
    }

    internal class UpdateDownloader : IUpdateDownloader
    {
        public UpdateCollection Updates { get; set; } = new UpdateCollection();

        public IDownloadJob BeginDownload(object onProgressChanged, object onCompleted, object state)
        {
            var updates = Jobs.Checked(Updates);
            // state is ignored here; the agent hands it back as the job's AsyncState.
            var job = new DownloadJob { Updates = Updates };
            job.TotalBytesToDownload = updates.Where(u => !u.IsDownloaded).Sum(u => u.Entry.Size);
            job.Work = Task.Run(() =>
            {
                job.ResultCode = OperationResultCode.orcSucceeded;
                foreach (var update in updates.Where(u => !u.IsDownloaded))
                {
                    try
                    {
                        // Nothing is fetched: the update is only marked downloaded, so
                        // TotalBytesDownloaded goes from 0 to each update's full size in one step.
                        Catalog.Change(update.Entry, true, e => e.Downloaded = true);
                        job.TotalBytesDownloaded += update.Entry.Size;
                    }
                    catch (Exception)
                    {
                        job.ResultCode = OperationResultCode.orcFailed;
                    }
                }
                // The progress callback runs once, after the job has completed, unlike the agent,
                // which calls it as the download advances.
                job.IsCompleted = true;
                (onProgressChanged as IDownloadProgressChangedCallback)?.Invoke(job, new CallbackArgs());
                (onCompleted as IDownloadCompletedCallback)?.Invoke(job, new CallbackArgs());
            });
            return job;
        }

        public IDownloadResult EndDownload(IDownloadJob job)
        {
            var downloadJob = (DownloadJob)job;
            downloadJob.Work.Wait();
            return downloadJob;
        }
    }

    internal class InstallationJob : IInstallationJob, IInstallationProgress, IInstallationResult
    {
        private volatile bool _isCompleted;

        public Task Work { get; set; }

        public bool IsCompleted
        {
            get { return _isCompleted; }
            set { _isCompleted = value; }
        }

        public int PercentComplete { get; set; }

        public OperationResultCode ResultCode { get; set; } = OperationResultCode.orcInProgress;

        public int HResult { get; set; }

        public bool RebootRequired { get; set; }

        public IInstallationProgress GetProgress()
        {
            return this;
        }
    }

    internal class UpdateInstaller : IUpdateInstaller
    {
        public UpdateCollection Updates { get; set; } = new UpdateCollection();

        // The result of a job over several updates is the worst of theirs, as the agent reports it.
        public IInstallationJob BeginInstall(object onProgressChanged, object onCompleted, object state)
        {
            var updates = Jobs.Checked(Updates);
            var job = new InstallationJob();
            // state is ignored here, as in BeginDownload.
            job.Work = Task.Run(() =>
            {
                var results = new List<OperationResultCode>();
                var done = 0;
                foreach (var update in updates)
                {
                    var entry = update.Entry;
                    try
                    {
                        // The outcome comes from the catalog entry alone, and nothing checks
                        // IsDownloaded or EulaAccepted first, unlike the agent, which does not
                        // install an update that has not been downloaded.
                        var succeeded = entry.ResultCode == OperationResultCode.orcSucceeded || entry.ResultCode == OperationResultCode.orcSucceededWithErrors;
                        if (succeeded)
                        {
                            Catalog.Change(entry, true, e => e.Installed = true);
                        }
                        results.Add(entry.ResultCode);
                        if (entry.HResultValue() != 0)
                        {
                            job.HResult = entry.HResultValue();
                        }
                        job.RebootRequired |= succeeded && entry.RebootRequired;
                    }
                    catch (Exception e)
                    {
                        results.Add(OperationResultCode.orcFailed);
                        job.HResult = e.HResult;
                    }
                    done++;
                    job.PercentComplete = done * 100 / updates.Count;
                    (onProgressChanged as IInstallationProgressChangedCallback)?.Invoke(job, new CallbackArgs());
                }
                job.ResultCode = results.Max();
                job.PercentComplete = 100;
                job.IsCompleted = true;
                (onCompleted as IInstallationCompletedCallback)?.Invoke(job, new CallbackArgs());
            });
            return job;
        }

        public IInstallationResult EndInstall(IInstallationJob job)
        {
            var installationJob = (InstallationJob)job;
            installationJob.Work.Wait();
            return installationJob;
        }
    }
}
