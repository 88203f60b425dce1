/*
 * Stand-in for WMI (System.Management), compiled into Scout.exe where the build does not run on
 * Windows, since Mono's own throws NotImplementedException. It holds only what Hardware.Total
 * calls and answers its queries, `SELECT column FROM table`, from this machine's /sys and /proc:
 * Win32_Processor gives one row per physical package with NumberOfCores, the distinct core ids
 * of that package; Win32_PhysicalMemory gives one row with Capacity, MemTotal in bytes. Another
 * table or column throws, as WMI does.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    internal class EnumerationOptions
    {
        /// <summary>
        /// Kept for the caller; the files read here answer at once.
        /// </summary>
        public TimeSpan Timeout { get; set; }
    }

    internal class ManagementObject : IDisposable
    {
        private readonly string column;
        private readonly object value;

        public ManagementObject(string column, object value)
        {
            this.column = column;
            this.value = value;
        }

        public object this[string name]
        {
            get
            {
                if (name != column) throw new ArgumentException("Not found: " + name);
                return value;
            }
        }

        public void Dispose() { }
    }

    internal class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> rows = new List<ManagementObject>();

        public void Add(ManagementObject row) { rows.Add(row); }

        public IEnumerator GetEnumerator() { return rows.GetEnumerator(); }

        public void Dispose() { }
    }

    internal class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string scope, string query, EnumerationOptions options)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            string[] words = query.Split(' ');
            if (words.Length != 4 || words[0] != "SELECT" || words[2] != "FROM")
                throw new ArgumentException("Invalid query: " + query);
            string column = words[1], table = words[3];
            ManagementObjectCollection rows = new ManagementObjectCollection();
            if (table == "Win32_Processor" && column == "NumberOfCores")
            {
                // Every logical processor with a topology names its package and its core there.
                var processors = Directory.GetDirectories("/sys/devices/system/cpu", "cpu*")
                    .Where(d => File.Exists(d + "/topology/core_id"))
                    .Select(d => new
                    {
                        package = File.ReadAllText(d + "/topology/physical_package_id").Trim(),
                        core = File.ReadAllText(d + "/topology/core_id").Trim()
                    });
                foreach (var package in processors.GroupBy(p => p.package))
                    rows.Add(new ManagementObject(column, (uint)package.Select(p => p.core).Distinct().Count()));
            }
            else if (table == "Win32_PhysicalMemory" && column == "Capacity")
            {
                // The line reads "MemTotal:  24683676 kB".
                string[] total = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"))
                    .Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                rows.Add(new ManagementObject(column, ulong.Parse(total[1]) * 1024));
            }
            else throw new ArgumentException("Invalid class or property: " + query);
            return rows;
        }

        public void Dispose() { }
    }
}
