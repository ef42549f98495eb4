namespace Lleap.Common.Configs.SharedConfigurations
{
    public interface IBaseFolders
    {
        string ConfigFolder { get; set; }
        string DataFolder { get; set; }
        string LogFolder { get; set; }
    }

    /// <summary>
    /// The "BaseFolders" section of a ConfigStore; every set is written to the store's file at once.
    /// </summary>
    internal class BaseFolders : IBaseFolders
    {
        /// <summary>
        /// Keys are "BaseFolders.&lt;property&gt;", e.g. "BaseFolders.LogFolder". Renaming a
        /// property changes its key and loses the stored value.
        /// </summary>
        private const string Section = "BaseFolders.";
        private readonly ConfigStore _store;

        /// <summary>
        /// Every get and set goes through this store.
        /// </summary>
        public BaseFolders(ConfigStore store)
        {
            _store = store;
        }

        public string ConfigFolder
        {
            get { return _store.GetValue(Section + nameof(ConfigFolder)); }
            set { _store.SetValue(Section + nameof(ConfigFolder), value); }
        }

        public string DataFolder
        {
            get { return _store.GetValue(Section + nameof(DataFolder)); }
            set { _store.SetValue(Section + nameof(DataFolder), value); }
        }

        public string LogFolder
        {
            get { return _store.GetValue(Section + nameof(LogFolder)); }
            set { _store.SetValue(Section + nameof(LogFolder), value); }
        }
    }
}
