using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lleap.Common.Configs
{
    /// <summary>
    /// A JSON file of settings shared by the simulator's programs. Keys are dotted paths ("Section.Name");
    /// Build&lt;T&gt;() gives a view of the section named after the interface T (IBaseFolders: "BaseFolders").
    /// </summary>
    public class ConfigStore
    {
        private readonly Action<string> _log;
        private readonly object _lock = new object();

        public ConfigStore(Action<string> log = null, string filePath = null)
        {
            _log = log;
            FilePath = filePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                "Zalrevel Medical", "Common", "config.json");
        }

        public string FilePath { get; }

        public T Build<T>()
        {
            var implementation = typeof(ConfigStore).Assembly.GetTypes()
                .First(t => t.IsClass && !t.IsAbstract && typeof(T).IsAssignableFrom(t) && t.GetConstructor(new[] { typeof(ConfigStore) }) != null);
            return (T)Activator.CreateInstance(implementation, this);
        }

        public string GetValue(string key)
        {
            lock (_lock)
            {
                return Load().SelectToken(key)?.ToString();
            }
        }

        public void SetValue(string key, string value)
        {
            lock (_lock)
            {
                var root = Load();
                var parts = key.Split('.');
                var node = root;
                foreach (var part in parts.Take(parts.Length - 1))
                {
                    if (!(node[part] is JObject child))
                    {
                        child = new JObject();
                        node[part] = child;
                    }
                    node = child;
                }
                node[parts.Last()] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, root.ToString(Formatting.Indented));
                _log?.Invoke($"Config {FilePath}: {key} = {value}");
            }
        }

        private JObject Load()
        {
            return File.Exists(FilePath) ? JObject.Parse(File.ReadAllText(FilePath)) : new JObject();
        }
    }
}
