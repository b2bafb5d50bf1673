// Stand-in for the WMI queries that App.GetUserHash makes (Mono's System.Management does not answer them):
// win32_processor.processorID and Win32_BaseBoard.SerialNumber, read from this machine (/proc, /sys, machine-id).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class PropertyDataCollection
    {
        readonly Dictionary<string, PropertyData> values = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);
        public PropertyData this[string name] => values[name];
        internal void Set(string name, object value) => values[name] = new PropertyData { Value = value };
    }

    public class ManagementObject : IDisposable
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();
        public object this[string name] => Properties[name].Value;
        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
        public void Dispose() { }

        static string ReadFirst(params string[] files)
        {
            foreach (var f in files)
                try { if (File.Exists(f)) { var s = File.ReadAllText(f).Trim(); if (s != "") return s; } } catch { }
            return null;
        }

        internal static ManagementObjectCollection Query(string wmiClass)
        {
            var mo = new ManagementObject();
            if (wmiClass.Equals("win32_processor", StringComparison.OrdinalIgnoreCase))
            {
                var cpu = File.Exists("/proc/cpuinfo") ? File.ReadAllLines("/proc/cpuinfo") : new string[0];
                string Field(string name) => cpu.Where(l => l.StartsWith(name)).Select(l => l.Substring(l.IndexOf(':') + 1).Trim()).FirstOrDefault() ?? "";
                // WMI gives ProcessorId as a hexadecimal value read from the CPU; here it is
                // vendor, family, model and stepping from /proc/cpuinfo, joined by hyphens.
                mo.Properties.Set("processorID", Field("vendor_id") + "-" + Field("cpu family") + "-" + Field("model") + "-" + Field("stepping"));
            }
            else
                mo.Properties.Set("SerialNumber", ReadFirst("/sys/class/dmi/id/board_serial", "/sys/class/dmi/id/product_uuid", "/etc/machine-id", "/var/lib/dbus/machine-id") ?? "");
            return new ManagementObjectCollection(new List<ManagementObject> { mo });
        }
    }

    public class ManagementClass : IDisposable
    {
        readonly string path;
        public ManagementClass(string path) { this.path = path; }
        public ManagementObjectCollection GetInstances() => ManagementObjectCollection.Query(path);
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;
        public ManagementObjectSearcher(string query) { this.query = query; }
        /// <summary>
        /// Only the query's last word is used, as the class name, so a WHERE clause or a property
        /// list is ignored, unlike WMI, which runs the whole query.
        /// </summary>
        public ManagementObjectCollection Get() => ManagementObjectCollection.Query(query.Split(' ').Last());
        public void Dispose() { }
    }
}
