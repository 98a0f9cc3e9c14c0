// Stand-in for the LibreHardwareMonitorLib package, which no registry here serves. It reads
// Linux's /proc and /sys under the folder named by HARDWARE_ROOT (default /), and holds only what
// src/Program.cs calls plus what its own work needs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// Only these values exist here. The library's HardwareType also has others such as Network and
    /// Cooler, and its SensorType also has Voltage, Fan, Power and more.
    /// </summary>
    public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel, Memory, Motherboard, SuperIO, Storage }

    public enum SensorType { Load, Clock, Temperature, Data }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        IList<ISensor> Sensors { get; }
        IList<IHardware> SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    /// <summary>
    /// The library's ISensor also has members such as Identifier, Min, Max and Parameters; here a
    /// sensor has only these four.
    /// </summary>
    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        IHardware Hardware { get; }
    }

    /// <summary>
    /// This interface is empty here, while the library's IParameter has members such as Name, Value
    /// and Sensor.
    /// </summary>
    public interface IParameter
    {
    }

    public class Computer : IComputer
    {
        // Chips of these hwmon names belong to the CPU, GPU, memory and storage groups; every other
        // chip goes under the motherboard.
        private static readonly string[] CpuChips = { "coretemp", "k10temp", "zenpower", "cpu_thermal" };
        private static readonly string[] MemoryChips = { "jc42", "spd5118" };
        private static readonly string[] StorageChips = { "nvme", "drivetemp" };
        private static readonly Dictionary<string, HardwareType> GpuChips = new Dictionary<string, HardwareType>
        {
            { "amdgpu", HardwareType.GpuAmd },
            { "nouveau", HardwareType.GpuNvidia },
            { "i915", HardwareType.GpuIntel },
            { "xe", HardwareType.GpuIntel }
        };

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        /// <summary>
        /// Open never reads IsControllerEnabled or IsNetworkEnabled, so no controller or network
        /// hardware appears, unlike the library.
        /// </summary>
        public bool IsControllerEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }

        public IList<IHardware> Hardware { get; } = new List<IHardware>();

        public void Open()
        {
            string root = Environment.GetEnvironmentVariable("HARDWARE_ROOT");
            if (string.IsNullOrEmpty(root)) root = "/";
            var chips = HwmonChips(root);

            if (IsCpuEnabled && File.Exists(Path.Combine(root, "proc/stat"))) Hardware.Add(Cpu(root, chips));
            if (IsGpuEnabled)
            {
                foreach (var chip in chips.Where(c => GpuChips.ContainsKey(c.Key)))
                    Hardware.Add(Gpu(chip.Key, chip.Value));
            }
            if (IsMemoryEnabled && File.Exists(Path.Combine(root, "proc/meminfo"))) Hardware.Add(Memory(root, chips));
            if (IsMotherboardEnabled)
            {
                var board = new LinuxHardware(ReadText(Path.Combine(root, "sys/class/dmi/id/board_name")) ?? "Motherboard",
                    HardwareType.Motherboard);
                foreach (var chip in chips)
                {
                    if (CpuChips.Contains(chip.Key) || GpuChips.ContainsKey(chip.Key) ||
                        MemoryChips.Contains(chip.Key) || StorageChips.Contains(chip.Key)) continue;
                    var superIo = new LinuxHardware(chip.Key, HardwareType.SuperIO);
                    AddTemperatures(superIo, chip.Value);
                    board.SubHardware.Add(superIo);
                }
                Hardware.Add(board);
            }
            if (IsStorageEnabled)
            {
                foreach (var chip in chips.Where(c => StorageChips.Contains(c.Key)))
                {
                    var drive = new LinuxHardware(chip.Key, HardwareType.Storage);
                    AddTemperatures(drive, chip.Value);
                    Hardware.Add(drive);
                }
            }
        }

        public void Close()
        {
            Hardware.Clear();
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitComputer(this);
        }

        public void Traverse(IVisitor visitor)
        {
            foreach (var hw in Hardware) hw.Accept(visitor);
        }

        private static LinuxHardware Cpu(string root, List<KeyValuePair<string, string>> chips)
        {
            string cpuinfo = Path.Combine(root, "proc/cpuinfo");
            string stat = Path.Combine(root, "proc/stat");
            string info = ReadText(cpuinfo);
            string name = CpuInfoValues(info, "model name").FirstOrDefault();
            var cpu = new LinuxHardware(name ?? "CPU", HardwareType.Cpu);

            // The load is measured between updates, so the previous totals are kept here.
            long lastTotal = 0, lastIdle = 0;
            float? load = null;
            cpu.Add("CPU Total", SensorType.Load, () =>
            {
                string text = ReadText(stat);
                if (text == null) return null;
                string line = text.Split('\n').FirstOrDefault(l => l.StartsWith("cpu ", StringComparison.Ordinal));
                if (line == null) return null;
                long[] n = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8)
                    .Select(v => long.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                long total = n.Sum(), idle = n[3] + n[4];
                if (total != lastTotal)
                    load = 100f * ((total - idle) - (lastTotal - lastIdle)) / (total - lastTotal);
                lastTotal = total;
                lastIdle = idle;
                return load;
            });

            int cores = CpuInfoValues(info, "cpu MHz").Count();
            string[] clocks = null;
            for (int i = 0; i < cores; i++)
            {
                int index = i;
                cpu.Add("CPU Core #" + (i + 1), SensorType.Clock, () =>
                {
                    // The first core reads the file once for all cores, since Update goes in order.
                    if (index == 0) clocks = CpuInfoValues(ReadText(cpuinfo), "cpu MHz").ToArray();
                    string mhz = clocks.ElementAtOrDefault(index);
                    return mhz == null ? (float?)null : float.Parse(mhz, CultureInfo.InvariantCulture);
                });
            }

            foreach (var chip in chips.Where(c => CpuChips.Contains(c.Key)))
                AddTemperatures(cpu, chip.Value, label =>
                    label == "Tctl" || label == "Tdie" ? "Core (Tctl/Tdie)" :
                    Regex.IsMatch(label, @"^Package id \d+$") ? "CPU Package" : label);
            return cpu;
        }

        private static LinuxHardware Gpu(string name, string dir)
        {
            var gpu = new LinuxHardware(name, GpuChips[name]);
            AddTemperatures(gpu, dir, null, "GPU Core");
            AddReadings(gpu, dir, "freq", "Clock", SensorType.Clock, 1000000f, null, "GPU Core");
            string busy = Path.Combine(dir, "device/gpu_busy_percent");
            if (File.Exists(busy)) gpu.Add("GPU Core", SensorType.Load, () => ReadFloat(busy));
            return gpu;
        }

        private static LinuxHardware Memory(string root, List<KeyValuePair<string, string>> chips)
        {
            string meminfo = Path.Combine(root, "proc/meminfo");
            var mem = new LinuxHardware("Memory", HardwareType.Memory);
            // Each value is read from proc/meminfo in kB and turned into GB.
            Func<string, string, float?> field = (text, key) =>
            {
                string line = text?.Split('\n').FirstOrDefault(l => l.StartsWith(key + ":", StringComparison.Ordinal));
                if (line == null) return null;
                string kb = line.Substring(key.Length + 1).Trim().Split(' ')[0];
                return float.Parse(kb, CultureInfo.InvariantCulture) / 1024f / 1024f;
            };
            float? total = null, available = null;
            mem.Add("Memory Used", SensorType.Data, () =>
            {
                // The first sensor reads the file once for all three, since Update goes in order.
                string text = ReadText(meminfo);
                total = field(text, "MemTotal");
                available = field(text, "MemAvailable");
                return total - available;
            });
            mem.Add("Memory Available", SensorType.Data, () => available);
            mem.Add("Memory", SensorType.Load, () => total > 0 ? (total - available) / total * 100f : null);
            foreach (var chip in chips.Where(c => MemoryChips.Contains(c.Key)))
                AddTemperatures(mem, chip.Value);
            return mem;
        }

        /// <summary>
        /// The chips of sys/class/hwmon as pairs of name and folder, in the numeric order of their
        /// hwmonN folders.
        /// </summary>
        private static List<KeyValuePair<string, string>> HwmonChips(string root)
        {
            string dir = Path.Combine(root, "sys/class/hwmon");
            if (!Directory.Exists(dir)) return new List<KeyValuePair<string, string>>();
            return Directory.GetDirectories(dir)
                .Select(d => new { Dir = d, Match = Regex.Match(Path.GetFileName(d), @"^hwmon(\d+)$") })
                .Where(d => d.Match.Success)
                .OrderBy(d => int.Parse(d.Match.Groups[1].Value, CultureInfo.InvariantCulture))
                .Select(d => new KeyValuePair<string, string>(ReadText(Path.Combine(d.Dir, "name")) ?? "", d.Dir))
                .ToList();
        }

        private static void AddTemperatures(LinuxHardware hw, string dir, Func<string, string> rename = null,
                                            string firstName = null)
        {
            AddReadings(hw, dir, "temp", "Temperature", SensorType.Temperature, 1000f, rename, firstName);
        }

        /// <summary>
        /// Adds a sensor for each prefixK_input file of a chip, in the order of K, named by its
        /// prefixK_label file or else "Caption #K". The first one is named firstName when given.
        /// </summary>
        private static void AddReadings(LinuxHardware hw, string dir, string prefix, string caption, SensorType type,
                                        float divisor, Func<string, string> rename, string firstName)
        {
            var inputs = Directory.GetFiles(dir, prefix + "*_input")
                .Select(f => Regex.Match(Path.GetFileName(f), "^" + prefix + @"(\d+)_input$"))
                .Where(m => m.Success)
                .Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))
                .OrderBy(k => k);
            foreach (int k in inputs)
            {
                string input = Path.Combine(dir, prefix + k + "_input");
                string name = ReadText(Path.Combine(dir, prefix + k + "_label")) ?? caption + " #" + k;
                if (rename != null) name = rename(name);
                if (firstName != null)
                {
                    name = firstName;
                    firstName = null;
                }
                hw.Add(name, type, () => ReadFloat(input) / divisor);
            }
        }

        private static IEnumerable<string> CpuInfoValues(string cpuinfo, string key)
        {
            if (cpuinfo == null) yield break;
            foreach (string line in cpuinfo.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim() == key) yield return line.Substring(colon + 1).Trim();
            }
        }

        /// <summary>
        /// A file that is missing, empty or unreadable gives null; content that does not parse
        /// throws.
        /// </summary>
        private static float? ReadFloat(string path)
        {
            string text = ReadText(path);
            return text == null ? (float?)null : float.Parse(text, CultureInfo.InvariantCulture);
        }

        private static string ReadText(string path)
        {
            try
            {
                string text = File.ReadAllText(path).Trim();
                return text == "" ? null : text;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    internal class LinuxHardware : IHardware
    {
        public LinuxHardware(string name, HardwareType type)
        {
            Name = name;
            HardwareType = type;
        }

        public string Name { get; }
        public HardwareType HardwareType { get; }
        public IList<ISensor> Sensors { get; } = new List<ISensor>();
        public IList<IHardware> SubHardware { get; } = new List<IHardware>();

        public void Add(string name, SensorType type, Func<float?> read)
        {
            Sensors.Add(new LinuxSensor(name, type, this, read));
        }

        public void Update()
        {
            foreach (LinuxSensor s in Sensors) s.Value = s.Read();
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitHardware(this);
        }
    }

    internal class LinuxSensor : ISensor
    {
        public LinuxSensor(string name, SensorType type, IHardware hardware, Func<float?> read)
        {
            Name = name;
            SensorType = type;
            Hardware = hardware;
            Read = read;
        }

        public string Name { get; }
        public SensorType SensorType { get; }
        public float? Value { get; set; }
        public IHardware Hardware { get; }
        public Func<float?> Read { get; }
    }
}
