// Stand-in for WMI (System.Management) off Windows, with only the members Hardware calls: the
// Win32_ComputerSystem Name and PCSystemType and the Win32_Bios SerialNumber of this machine.
using System.Collections;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString) => this.queryString = queryString;

        /// <summary>
        /// One instance of the class the "SELECT * FROM class" query names.
        /// </summary>
        public ManagementObjectCollection Get() =>
            new ManagementObjectCollection(new ManagementObject(queryString.Split(' ', StringSplitOptions.RemoveEmptyEntries).Last()));

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly ManagementObject[] instances;

        internal ManagementObjectCollection(params ManagementObject[] instances) => this.instances = instances;

        public IEnumerator GetEnumerator() => instances.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        // DMI chassis types of portable machines: portable, laptop, notebook, hand held, sub notebook,
        // tablet, convertible, detachable.
        private static readonly int[] MobileChassisTypes = { 8, 9, 10, 11, 14, 30, 31, 32 };

        private readonly string className;

        internal ManagementObject(string className) => this.className = className.ToLowerInvariant();

        public object GetPropertyValue(string propertyName) => (className, propertyName) switch
        {
            ("win32_computersystem", "Name") => Environment.GetEnvironmentVariable("COMPUTERNAME") ?? Environment.MachineName,
            // Win32 PCSystemType: 2 mobile, 1 desktop, 0 unspecified.
            ("win32_computersystem", "PCSystemType") => int.TryParse(ReadDmi("chassis_type"), out var chassis) ? (MobileChassisTypes.Contains(chassis) ? 2 : 1) : 0,
            ("win32_bios", "SerialNumber") => ReadDmi("product_serial") ?? ReadFile("/etc/machine-id"),
            _ => throw new ArgumentException($"Not found: {className}.{propertyName}"),
        };

        public void Dispose()
        {
        }

        private static string ReadDmi(string name) => ReadFile(Path.Combine("/sys/class/dmi/id", name));

        private static string ReadFile(string path)
        {
            try
            {
                var text = File.ReadAllText(path).Trim();
                return text.Length == 0 ? null : text;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
