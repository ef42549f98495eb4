using System;
using Microsoft.Win32;

namespace Lleap.Common.Abstractions
{
    public interface IRegistryKey : IDisposable
    {
        IRegistryKey OpenSubKey(string name);
        IRegistryKey OpenSubKey(string name, bool writable);
        IRegistryKey CreateSubKey(string name, bool writable);
        IRegistryKey CreateSubKey(string name, RegistryKeyPermissionCheck permissionCheck);
        object GetValue(string name);
        object GetValue(string name, object defaultValue);
        void SetValue(string name, object value);
        void SetValue(string name, object value, RegistryValueKind valueKind);
        void DeleteValue(string name, bool throwOnMissingValue);
    }

    /// <summary>
    /// The registry behind an interface, so that callers do not depend on Microsoft.Win32 directly.
    /// </summary>
    public static class RegistryAccessor
    {
        public static IRegistryKey LocalMachine => new RegistryKeyWrapper(Registry.LocalMachine);

        public static IRegistryKey CurrentUser => new RegistryKeyWrapper(Registry.CurrentUser);

        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            return Registry.GetValue(keyName, valueName, defaultValue);
        }

        private class RegistryKeyWrapper : IRegistryKey
        {
            private readonly RegistryKey _key;

            public RegistryKeyWrapper(RegistryKey key)
            {
                _key = key;
            }

            private static IRegistryKey Wrap(RegistryKey key) => key == null ? null : new RegistryKeyWrapper(key);

            public IRegistryKey OpenSubKey(string name) => Wrap(_key.OpenSubKey(name));
            public IRegistryKey OpenSubKey(string name, bool writable) => Wrap(_key.OpenSubKey(name, writable));
            public IRegistryKey CreateSubKey(string name, bool writable) => Wrap(_key.CreateSubKey(name, writable));
            public IRegistryKey CreateSubKey(string name, RegistryKeyPermissionCheck permissionCheck) => Wrap(_key.CreateSubKey(name, permissionCheck));
            public object GetValue(string name) => _key.GetValue(name);
            public object GetValue(string name, object defaultValue) => _key.GetValue(name, defaultValue);
            public void SetValue(string name, object value) => _key.SetValue(name, value);
            public void SetValue(string name, object value, RegistryValueKind valueKind) => _key.SetValue(name, value, valueKind);
            public void DeleteValue(string name, bool throwOnMissingValue) => _key.DeleteValue(name, throwOnMissingValue);
            public void Dispose() => _key.Dispose();
        }
    }
}
