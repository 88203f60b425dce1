/*
 * Collects hardware figures and returns them as one JSON object. Read gathers core count,
 * installed memory and graphics memory through WMI and DXGI on the first call or when refresh is
 * true, and caches them in static fields. It then adds memory load, processor load and
 * system-drive sizes fresh on every call. Processor load comes from the difference between this
 * call's GetSystemTimes sample and the previous call's, so the first call has no cpuLoad. Failures
 * are swallowed, leaving those keys null or absent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

// Local hardware metrics only. Values that Windows does not report are sent
// back as null.
internal static class Hardware
{
    private static readonly Stopwatch timer = Stopwatch.StartNew();
    /// <summary>
    /// Cached totals shared across calls; null means the source gave nothing usable.
    /// </summary>
    private static int? ram, cores, vram;
    /// <summary>
    /// Kernel-plus-user and idle times from the previous GetSystemTimes sample; total of zero means
    /// no sample has been taken yet.
    /// </summary>
    private static ulong idle, total;
    /// <summary>
    /// Timer reading in milliseconds at that previous sample.
    /// </summary>
    private static long previous;
    private static bool ready;

    /// <summary>
    /// Field order and sizes must match the native structure exactly, because it is filled through
    /// an out parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Adapter
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string description;
        public uint vendor, device, subsys, revision;
        public UIntPtr video, system, shared;
        public long luid;
    }

    /// <summary>
    /// The length field must be set to the structure size before GlobalMemoryStatusEx is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Memory
    {
        public uint length, load;
        public ulong total, free, page, availablePage, virtualSize, availableVirtual, extended;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int Describe(IntPtr a, out Adapter desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int Next(IntPtr f, uint i, out IntPtr adapter);
    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref Memory data);
    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory(ref Guid id, out IntPtr factory);

    /// <summary>
    /// Reads the object's table pointer from its first field, then the entry at the given slot, and
    /// wraps it as a delegate; on 64-bit, slot 7 reads offset 56.
    /// </summary>
    private static Delegate Method(IntPtr o, int slot, Type type)
    {
        return Marshal.GetDelegateForFunctionPointer(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(o), slot * IntPtr.Size), type);
    }

    /// <summary>
    /// Returns the largest dedicated video memory, in whole gigabytes, across the enumerated
    /// adapters, or null if there is none.
    /// </summary>
    private static int? Graphics()
    {
        Guid id = new Guid("7b7166ec-21c7-44ae-b21a-c9ae321ae369");
        IntPtr factory;
        if (CreateDXGIFactory(ref id, out factory) != 0) return null;
        int? gigabytes = null;
        try
        {
            Next next = (Next)Method(factory, 7, typeof(Next));
            // Stops at 32 adapters, or earlier when the enumerator returns a nonzero result.
            for (uint i = 0; i < 32; i++)
            {
                IntPtr adapter;
                if (next(factory, i, out adapter) != 0) break;
                try
                {
                    Describe describe = (Describe)Method(adapter, 8, typeof(Describe));
                    Adapter value;
                    // The continue still runs the finally block, so skipped adapters are released
                    // too.
                    if (describe(adapter, out value) != 0 || value.vendor == 5140) continue;
                    // For example, 8589934592 bytes divided by 2^30 rounds to 8.
                    int reported = (int)Math.Round(value.video.ToUInt64() / 1073741824.0);
                    // Values outside 0 to 1024 are discarded; the largest remaining value wins.
                    if (reported >= 0 && reported <= 1024 && (!gigabytes.HasValue || reported > gigabytes.Value))
                        gigabytes = reported;
                }
                finally { Marshal.Release(adapter); }
            }
        }
        finally { Marshal.Release(factory); }
        return gigabytes;
    }

    /// <summary>
    /// Sums one column over every row of a WMI table, divides by the unit and rounds; two
    /// 8589934592-byte modules give 16. A sum of zero returns null.
    /// </summary>
    private static int? Total(string table, string column, double unit)
    {
        EnumerationOptions options = new EnumerationOptions();
        options.Timeout = TimeSpan.FromSeconds(4);
        using (ManagementObjectSearcher search = new ManagementObjectSearcher("root\\CIMV2", "SELECT " + column + " FROM " + table, options))
        using (ManagementObjectCollection values = search.Get())
        {
            double sum = 0;
            foreach (ManagementObject value in values)
            using (value)
                sum += Convert.ToDouble(value[column]);
            return sum > 0 ? (int)Math.Round(sum / unit) : (int?)null;
        }
    }

    public static string Read(bool refresh)
    {
        if (refresh || !ready)
        {
            // Cleared first so a source that now fails reads null instead of a stale value.
            ram = vram = cores = null;
            try { cores = Total("Win32_Processor", "NumberOfCores", 1); } catch { }
            try { ram = Total("Win32_PhysicalMemory", "Capacity", 1073741824.0); } catch { }
            try { vram = Graphics(); } catch { }
            ready = true;
        }
        Dictionary<string, object> values = new Dictionary<string, object>();
        values.Add("cores", cores);
        values.Add("vram", vram);
        values.Add("ram", ram);
        Memory memory = new Memory();
        memory.length = (uint)Marshal.SizeOf(typeof(Memory));
        if (GlobalMemoryStatusEx(ref memory))
        {
            // Falls back to the total physical memory Windows reports, in 2^30-byte units.
            if (!ram.HasValue) values["ram"] = (int)Math.Round(memory.total / 1073741824.0);
            values["memoryLoad"] = (int)memory.load;
        }
        ulong sampleIdle, kernel, user;
        if (GetSystemTimes(out sampleIdle, out kernel, out user))
        {
            ulong sample = kernel + user;
            long now = timer.ElapsedMilliseconds;
            // Needs an earlier sample less than 30 s old, and deltas that have not gone backwards;
            // total delta 1000 with idle delta 250 gives 75.
            if (total != 0 && sample > total && sampleIdle >= idle && sample - total >= sampleIdle - idle && now - previous < 30000)
                values["cpuLoad"] = (int)Math.Round(100 - ((sampleIdle - idle) * 100.0 / (sample - total)));
            // Stored even when no load is emitted, so the next call compares against this sample.
            previous = now;
            total = sample;
            idle = sampleIdle;
        }
        try
        {
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
            // Uses 10^9-byte units with truncating division, unlike the 2^30 units for memory;
            // 499999999999 bytes gives 499.
            values["capacity"] = drive.TotalSize / 1000000000L;
            values["free"] = drive.AvailableFreeSpace / 1000000000L;
        }
        catch { }
        return new JavaScriptSerializer().Serialize(values);
    }
}
