// Stand-in for Windows' WMI (System.Management) on machines that are not Windows. Mono's own
// System.Management throws NotImplementedException on every query; this copy, placed beside the
// tests and examples, is loaded in its place. It holds only what TorleTor calls and answers the
// Win32_* classes TorleTor queries from what Linux shows of this machine: /proc/cpuinfo,
// /sys/block, /sys/class/dmi/id, /sys/bus/pci/devices and /etc/os-release. When the environment
// variable WMI_STANDIN_ROOT names a folder, those paths are read under it instead of under "/".
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }

        /// <summary>
        /// A property this machine does not show reads as null, as an empty WMI property does.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            object value;
            return Properties.TryGetValue(propertyName, out value) ? value : null;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementClass : ManagementObject
    {
        private readonly string _className;

        public ManagementClass(string path)
        {
            _className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Win32Classes.Instances(_className));
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_items);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementObject> _items;

            private int _index = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> items)
            {
                _items = items;
            }

            public ManagementBaseObject Current
            {
                get { return _items[_index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return ++_index < _items.Count;
            }

            public void Reset()
            {
                _index = -1;
            }

            public void Dispose()
            {
            }
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string queryOrClassName)
            : base(queryOrClassName)
        {
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ObjectQuery query)
        {
            _query = query;
        }

        /// <summary>
        /// Runs "SELECT a, b FROM class": each instance keeps only the properties selected.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(_query.QueryString, @"^\s*select\s+(.+?)\s+from\s+(\w+)", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                throw new ArgumentException("Invalid query: " + _query.QueryString);
            }
            List<ManagementObject> items = Win32Classes.Instances(m.Groups[2].Value);
            string[] selected = m.Groups[1].Value.Split(',').Select(s => s.Trim()).ToArray();
            if (!selected.Contains("*"))
            {
                foreach (ManagementObject item in items)
                {
                    foreach (string name in item.Properties.Keys.Where(k => !selected.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
                    {
                        item.Properties.Remove(name);
                    }
                }
            }
            return new ManagementObjectCollection(items);
        }
    }

    /// <summary>
    /// The Win32_* classes, read from this machine each time they are asked for.
    /// </summary>
    internal static class Win32Classes
    {
        internal static List<ManagementObject> Instances(string className)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_processor": return Processors();
                case "win32_diskdrive": return DiskDrives();
                case "win32_baseboard": return Dmi("Name", "Base Board", "Manufacturer", "board_vendor", "Product", "board_name", "SerialNumber", "board_serial", "Version", "board_version");
                case "win32_bios": return Bios();
                case "win32_videocontroller": return VideoControllers();
                case "win32_operatingsystem": return OperatingSystem();
                default: throw new ArgumentException("Invalid class " + className);
            }
        }

        private static string PathOf(string path)
        {
            string root = Environment.GetEnvironmentVariable("WMI_STANDIN_ROOT");
            return string.IsNullOrEmpty(root) ? path : Path.Combine(root, path.TrimStart('/'));
        }

        /// <summary>
        /// The trimmed text of a file, or null when it is absent, unreadable or empty.
        /// </summary>
        private static string Read(string path)
        {
            try
            {
                string text = File.ReadAllText(PathOf(path)).Trim();
                return text.Length == 0 ? null : text;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static ManagementObject Make(params object[] nameValues)
        {
            ManagementObject item = new ManagementObject();
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                item.Properties[(string)nameValues[i]] = nameValues[i + 1];
            }
            return item;
        }

        /// <summary>
        /// One processor per physical package ("physical id") in /proc/cpuinfo.
        /// </summary>
        private static List<ManagementObject> Processors()
        {
            List<ManagementObject> items = new List<ManagementObject>();
            HashSet<string> packages = new HashSet<string>();
            foreach (string block in Regex.Split(Read("/proc/cpuinfo") ?? "", @"\n\s*\n"))
            {
                Dictionary<string, string> fields = new Dictionary<string, string>();
                foreach (string line in block.Split('\n'))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                }
                string processor, package, mhz;
                if (!fields.TryGetValue("processor", out processor) || !packages.Add(fields.TryGetValue("physical id", out package) ? package : "0"))
                {
                    continue;
                }
                string maxKhz = Read("/sys/devices/system/cpu/cpu" + processor + "/cpufreq/cpuinfo_max_freq");
                object maxClock = maxKhz != null ? (object)(uint)(ulong.Parse(maxKhz) / 1000)
                    : fields.TryGetValue("cpu MHz", out mhz) ? (object)(uint)double.Parse(mhz, Globalization.CultureInfo.InvariantCulture) : null;
                items.Add(Make("Name", fields.ContainsKey("model name") ? fields["model name"] : null,
                    "Manufacturer", fields.ContainsKey("vendor_id") ? fields["vendor_id"] : null,
                    "MaxClockSpeed", maxClock, "DeviceID", "CPU" + items.Count));
            }
            return items;
        }

        /// <summary>
        /// The paths of the entries in a folder such as /sys/block, in name order.
        /// </summary>
        private static IEnumerable<string> Entries(string folder)
        {
            string dir = PathOf(folder);
            return Directory.Exists(dir)
                ? Directory.GetDirectories(dir).Select(d => folder + "/" + Path.GetFileName(d)).OrderBy(d => d, StringComparer.Ordinal)
                : Enumerable.Empty<string>();
        }

        /// <summary>
        /// The block devices backed by hardware (those with a "device" entry; not loop, zram or
        /// device-mapper devices).
        /// </summary>
        private static List<ManagementObject> DiskDrives()
        {
            return Entries("/sys/block").Where(sys => Directory.Exists(PathOf(sys + "/device")))
                .Select(sys => Make("DeviceID", "/dev/" + Path.GetFileName(sys),
                    "Model", Read(sys + "/device/model"),
                    "SerialNumber", Read(sys + "/device/serial") ?? Read(sys + "/serial"),
                    "Manufacturer", Read(sys + "/device/vendor"),
                    "MediaType", Read(sys + "/removable") == "1" ? "Removable Media" : "Fixed hard disk media"))
                .ToList();
        }

        /// <summary>
        /// One instance from /sys/class/dmi/id (none when the machine shows no DMI table). The
        /// arguments pair each property with the DMI file it is read from; "Name" is the class's
        /// fixed caption.
        /// </summary>
        private static List<ManagementObject> Dmi(params string[] propertyFiles)
        {
            List<ManagementObject> items = new List<ManagementObject>();
            if (!Directory.Exists(PathOf("/sys/class/dmi/id")))
            {
                return items;
            }
            ManagementObject item = new ManagementObject();
            for (int i = 0; i < propertyFiles.Length; i += 2)
            {
                item.Properties[propertyFiles[i]] = propertyFiles[i] == "Name" ? propertyFiles[i + 1] : Read("/sys/class/dmi/id/" + propertyFiles[i + 1]);
            }
            items.Add(item);
            return items;
        }

        /// <summary>
        /// The BIOS's DMI data; its MM/DD/YYYY date is given in WMI's datetime form.
        /// </summary>
        private static List<ManagementObject> Bios()
        {
            List<ManagementObject> items = Dmi("Manufacturer", "bios_vendor", "SMBIOSBIOSVersion", "bios_version", "Version", "bios_version", "SerialNumber", "product_serial");
            foreach (ManagementObject item in items)
            {
                Match date = Regex.Match(Read("/sys/class/dmi/id/bios_date") ?? "", @"^(\d\d)/(\d\d)/(\d{4})$");
                item.Properties["ReleaseDate"] = date.Success ? date.Groups[3].Value + date.Groups[1].Value + date.Groups[2].Value + "000000.000000+000" : null;
            }
            return items;
        }

        /// <summary>
        /// The PCI display controllers (class 0x03), named by their vendor and device ids as
        /// Windows names a device without a driver name.
        /// </summary>
        private static List<ManagementObject> VideoControllers()
        {
            return Entries("/sys/bus/pci/devices").Where(sys => (Read(sys + "/class") ?? "").StartsWith("0x03"))
                .Select((sys, i) => Make("Name", "PCI\\VEN_" + Id(sys + "/vendor") + "&DEV_" + Id(sys + "/device"),
                    "DriverVersion", Read(sys + "/driver/module/version"),
                    "DeviceID", "VideoController" + (i + 1)))
                .ToList();
        }

        private static string Id(string path)
        {
            return (Read(path) ?? "").Replace("0x", "").ToUpperInvariant();
        }

        /// <summary>
        /// The distribution's name from /etc/os-release and the kernel's release.
        /// </summary>
        private static List<ManagementObject> OperatingSystem()
        {
            Match name = Regex.Match(Read("/etc/os-release") ?? "", "^PRETTY_NAME=\"?([^\"\n]*)\"?", RegexOptions.Multiline);
            return new List<ManagementObject>
            {
                Make("Caption", name.Success ? name.Groups[1].Value : "Linux", "Version", Read("/proc/sys/kernel/osrelease"))
            };
        }
    }
}
