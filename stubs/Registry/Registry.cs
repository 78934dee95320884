// Stand-in for the Windows registry, compiled into the service off Windows only. Keys are folders
// and values are files under the folder that the EZD_REGISTRY_ROOT environment variable names, one
// folder a view and hive (for example Registry32/LocalMachine/SOFTWARE/...); a key with no folder
// opens as null.
using System;
using System.IO;

namespace Microsoft.Win32
{
    public enum RegistryHive
    {
        LocalMachine,
    }

    public enum RegistryView
    {
        Default,
        Registry64,
        Registry32,
    }

    public enum RegistryKeyPermissionCheck
    {
        Default,
        ReadSubTree,
        ReadWriteSubTree,
    }

    public enum RegistryValueKind
    {
        String,
        DWord,
    }

    public sealed class RegistryKey : IDisposable
    {
        private readonly string path;
        private readonly bool writable;

        private RegistryKey(string path, bool writable)
        {
            this.path = path;
            this.writable = writable;
        }

        public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            var root = Environment.GetEnvironmentVariable("EZD_REGISTRY_ROOT");
            return new RegistryKey(root == null ? null : Path.Combine(root, view.ToString(), hKey.ToString()), false);
        }

        public RegistryKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck)
        {
            var subKeyPath = path == null ? null : Path.Combine(path, name.Replace('\\', '/'));
            return Directory.Exists(subKeyPath) ? new RegistryKey(subKeyPath, permissionCheck == RegistryKeyPermissionCheck.ReadWriteSubTree) : null;
        }

        public object GetValue(string name)
        {
            var valuePath = Path.Combine(path, name);
            return File.Exists(valuePath) ? File.ReadAllText(valuePath) : null;
        }

        public void SetValue(string name, object value) => SetValue(name, value, RegistryValueKind.String);

        /// <summary>
        /// Values are kept as text, whatever their kind.
        /// </summary>
        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            CheckWritable();
            File.WriteAllText(Path.Combine(path, name), Convert.ToString(value));
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            CheckWritable();
            var valuePath = Path.Combine(path, name);
            if (throwOnMissingValue && !File.Exists(valuePath))
            {
                throw new ArgumentException("No value exists with that name.", nameof(name));
            }

            File.Delete(valuePath);
        }

        public void Dispose()
        {
        }

        private void CheckWritable()
        {
            if (!writable)
            {
                throw new UnauthorizedAccessException("Cannot write to the registry key.");
            }
        }
    }
}
