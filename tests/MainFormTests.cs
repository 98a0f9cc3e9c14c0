/*
 * Checks MainForm's CPU, GPU and RAM cards, its temperature list and its status line against
 * made-up hardware folders. Each test first builds a HardwareTree, which points HARDWARE_ROOT at a
 * temp folder of proc, sys and SMBIOS files, and then creates the form inside it, so the files
 * exist before the form reads them and outlive it. Private fields are read by reflection. A
 * refresh is forced by invoking the private Tick after files in the tree are rewritten or deleted.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using HardwareMonitor;
using Xunit;

// HARDWARE_ROOT is global to the process, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kelvin.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Only the aggregate "cpu " line is read. Its first eight fields sum to 1000, and idle
        /// plus iowait is 700 + 100 = 800, so the first reading is 100 * 200 / 1000 = 20 %. Take(8)
        /// leaves out the trailing 500 500.
        /// </summary>
        private const string Stat = "cpu  100 0 100 700 100 0 0 0 500 500\ncpu0 50 0 50 350 50 0 0 0 0 0\n";
        /// <summary>
        /// 16777216 kB is 16.0 GB and 10485760 kB is 10.0 GB; MemFree is never read.
        /// </summary>
        private const string Meminfo = "MemTotal:       16777216 kB\nMemFree:         1048576 kB\nMemAvailable:   10485760 kB\n";

        [Fact]
        public void StartsWithTitleIconAndStatusLine()
        {
            using (new HardwareTree().Write("proc/stat", Stat))
            using (var form = new MainForm())
            {
                Assert.Equal("Kelvin", form.Text);
                Assert.Equal(new Size(32, 32), form.Icon.Size);
                // The shipped icon is blank, unlike the default one.
                using (var bitmap = form.Icon.ToBitmap())
                    Assert.Equal(0, bitmap.GetPixel(16, 16).A);
                // No Tick has run here, so construction alone must fill in the status line.
                Assert.StartsWith("Updated ", Field<Label>(form, "_status").Text);
            }
        }

        [Fact]
        public void CpuCardShowsTheLoadSinceTheLastRefresh()
        {
            using (var tree = new HardwareTree()
                .Write("proc/stat", Stat)
                .Write("proc/cpuinfo", "processor\t: 0\nmodel name\t: Test CPU 9000\ncpu MHz\t\t: 3400.5\n\n" +
                                       "processor\t: 1\nmodel name\t: Test CPU 9000\ncpu MHz\t\t: 4200.0\n")
                .Chip(0, "coretemp", "temp1_label=Package id 0", "temp1_input=55000"))
            using (var form = new MainForm())
            {
                var cpu = Field<MetricCard>(form, "_cpu");
                Assert.Equal("Test CPU 9000", cpu.Header.Text);
                Assert.Equal("20 %", cpu.UsageValue.Text);
                // The cores report 3400.5 and 4200.0 MHz, and the card shows the faster one.
                Assert.Equal("4200 MHz", cpu.ClockValue.Text);
                // The 55000 is divided by 1000, and the stub renames the label Package id 0 to CPU
                // Package.
                Assert.Equal("55 °C", cpu.TempValue.Text);
                // The fill is the track width times the 0.20 load, truncated to an int.
                Assert.Equal((int)(cpu.BarTrack.Width * 0.2f), cpu.BarFill.Width);

                // The new fields sum to 1800 with idle 900 + 100 = 1000. Against the kept 1000 and
                // 800, the load is 100 * (800 - 200) / (1800 - 1000) = 75 %.
                tree.Write("proc/stat", "cpu  400 0 400 900 100 0 0 0 500 500\n");
                Tick(form);
                Assert.Equal("75 %", cpu.UsageValue.Text);
            }
        }

        [Fact]
        public void CpuTemperatureFollowsItsOrderOfPreference()
        {
            using (var tree = new HardwareTree()
                .Write("proc/stat", Stat)
                .Chip(0, "k10temp", "temp1_label=Tctl", "temp1_input=70000", "temp2_label=Package id 0",
                      "temp2_input=60000", "temp3_label=Core Average", "temp3_input=50000", "temp4_label=CPU Cores",
                      "temp4_input=45000", "temp5_label=SoC Package", "temp5_input=40000", "temp6_label=Core 0",
                      "temp6_input=90000"))
            using (var form = new MainForm())
            {
                var cpu = Field<MetricCard>(form, "_cpu");
                // Core 0 is the hottest throughout at 90 °C, yet each preferred label wins while
                // it still has a value.
                string[] expected = { "70 °C", "60 °C", "50 °C", "45 °C", "40 °C" };
                for (int k = 1; k <= expected.Length; k++)
                {
                    Assert.Equal(expected[k - 1], cpu.TempValue.Text);
                    // A deleted input reads as null on the next refresh, which moves the card to
                    // the next label: Tctl (renamed by the stub), Package id 0, Core Average, CPU
                    // Cores, then SoC Package.
                    File.Delete(Path.Combine(tree.Chips, "hwmon0", "temp" + k + "_input"));
                    Tick(form);
                }
                // With no preferred sensor left, the hottest one answers.
                Assert.Equal("90 °C", cpu.TempValue.Text);
            }
        }

        [Fact]
        public void GpuCardPrefersTheGpuCoreSensorsAndClampsItsBar()
        {
            using (var tree = new HardwareTree()
                .Write("proc/stat", Stat)
                .Chip(0, "amdgpu", "temp1_label=edge", "temp1_input=61000", "temp2_label=junction",
                      "temp2_input=75000", "freq1_label=sclk", "freq1_input=1800000000", "freq2_label=mclk",
                      "freq2_input=2000000000", "device/gpu_busy_percent=42"))
            using (var form = new MainForm())
            {
                var gpu = Field<MetricCard>(form, "_gpu");
                Assert.Equal("amdgpu", gpu.Header.Text);
                Assert.Equal("42 %", gpu.UsageValue.Text);
                // 1800000000 / 1000000 gives 1800 MHz. The stub names the first freq and temp
                // sensors GPU Core, so sclk and edge win over mclk and junction.
                Assert.Equal("1800 MHz", gpu.ClockValue.Text);
                Assert.Equal("61 °C", gpu.TempValue.Text);
                Assert.Equal((int)(gpu.BarTrack.Width * 0.42f), gpu.BarFill.Width);

                // The value is not clamped when read, so the text shows 150 % while the bar stops
                // at the full track width.
                tree.Write("sys/class/hwmon/hwmon0/device/gpu_busy_percent", "150");
                Tick(form);
                Assert.Equal("150 %", gpu.UsageValue.Text);
                Assert.Equal(gpu.BarTrack.Width, gpu.BarFill.Width);
            }
        }

        [Fact]
        public void GpuCardTakesNvidiaOverAmdOverIntelAndTheFirstOfEquals()
        {
            // nouveau wins even though it sits at hwmon1, after i915.
            using (new HardwareTree().Write("proc/stat", Stat).Chip(0, "i915").Chip(1, "nouveau").Chip(2, "amdgpu"))
            using (var form = new MainForm())
                Assert.Equal("nouveau", Field<MetricCard>(form, "_gpu").Header.Text);
            using (new HardwareTree().Write("proc/stat", Stat).Chip(0, "i915").Chip(1, "amdgpu"))
            using (var form = new MainForm())
                Assert.Equal("amdgpu", Field<MetricCard>(form, "_gpu").Header.Text);
            // xe and i915 both map to GpuIntel, so xe wins because it has the lower hwmon number.
            using (new HardwareTree().Write("proc/stat", Stat).Chip(0, "xe").Chip(1, "i915"))
            using (var form = new MainForm())
                Assert.Equal("xe", Field<MetricCard>(form, "_gpu").Header.Text);
        }

        [Fact]
        public void RamCardShowsUsedOfTotalAndModuleTemperature()
        {
            using (new HardwareTree()
                .Write("proc/stat", Stat)
                .Write("proc/meminfo", Meminfo)
                .Chip(0, "jc42", "temp1_input=41000"))
            using (var form = new MainForm())
            {
                var ram = Field<MetricCard>(form, "_ram");
                // Used is 16.0 - 10.0 = 6.0 GB, and 6 / 16 = 37.5 %, which is shown as 38 %.
                Assert.Equal("6.0 / 16.0 GB", ram.Header.Text);
                Assert.Equal("38 %", ram.UsageValue.Text);
                Assert.Equal("41 °C", ram.TempValue.Text);
            }
        }

        [Fact]
        public void RamSpeedIsTheFastestModuleInTheSmbiosTable()
        {
            // A module with a configured speed, a short one that has only Speed, and an empty slot.
            byte[] table = Structure(16, 0x17)
                .Concat(MemoryDevice(0x28, 8192, 4800, 3200))
                .Concat(MemoryDevice(0x1B, 8192, 3600, 0))
                .Concat(MemoryDevice(0x28, 0, 6000, 6000))
                .Concat(Structure(127, 4)).ToArray();
            using (new HardwareTree()
                .Write("proc/stat", Stat)
                .Write("proc/meminfo", Meminfo)
                .Write("sys/firmware/dmi/tables/DMI", table))
            using (var form = new MainForm())
                Assert.Equal("3600 MHz", Field<MetricCard>(form, "_ram").ClockValue.Text);

            using (new HardwareTree().Write("proc/stat", Stat).Write("proc/meminfo", Meminfo))
            using (var form = new MainForm())
                Assert.Equal("—", Field<MetricCard>(form, "_ram").ClockValue.Text);
        }

        [Fact]
        public void TemperatureListGroupsEverySensorUnderItsHardware()
        {
            // No cpuinfo leaves the group named CPU. The long label is cut to 26 characters. The
            // empty temp3_input holds only a newline, which reads as null and shows a dash.
            using (new HardwareTree()
                .Write("proc/stat", Stat)
                .Chip(0, "coretemp", "temp1_label=Package id 0", "temp1_input=50000",
                      "temp2_label=A label much longer than twenty-six", "temp2_input=48500", "temp3_label=Core 1",
                      "temp3_input=")
                .Chip(1, "nvme", "temp1_label=Composite", "temp1_input=38000")
                .Chip(2, "nct6775", "temp1_label=SYSTIN", "temp1_input=33000"))
            using (var form = new MainForm())
            {
                // Groups follow the stub's order of adding hardware. The nct6775 chip is listed
                // under its own name, not under the board.
                string[] lines =
                {
                    "CPU",
                    "   CPU Package                  50.0 °C",
                    "   A label much longer than t   48.5 °C",
                    "   Core 1                             —",
                    "",
                    "nct6775",
                    "   SYSTIN                       33.0 °C",
                    "",
                    "nvme",
                    "   Composite                    38.0 °C",
                    ""
                };
                Assert.Equal(string.Join(Environment.NewLine, lines), Field<Label>(form, "_tempsLabel").Text);
            }

            using (new HardwareTree().Write("proc/stat", Stat))
            using (var form = new MainForm())
                Assert.StartsWith("No temperature sensors reported.", Field<Label>(form, "_tempsLabel").Text);
        }

        private static T Field<T>(MainForm form, string name)
        {
            // A name that does not exist makes GetField return null, so the call throws
            // NullReferenceException.
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void Tick(MainForm form)
        {
            // Passes null for both parameters, so a test can refresh whenever it has changed the
            // tree.
            typeof(MainForm).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { null, null });
        }

        private static byte[] Structure(byte type, byte length)
        {
            // The two spare bytes stay zero and form the empty string set that ends the structure.
            var s = new byte[length + 2];
            s[0] = type;
            s[1] = length;
            return s;
        }

        private static byte[] MemoryDevice(byte length, int size, int speed, int configured)
        {
            byte[] s = Structure(17, length);
            // BitConverter writes in the machine's byte order, which matches Word's little-endian
            // read only on a little-endian machine.
            BitConverter.GetBytes((ushort)size).CopyTo(s, 0x0C);
            BitConverter.GetBytes((ushort)speed).CopyTo(s, 0x15);
            // Only a structure at least 0x22 bytes long has room for the configured speed.
            if (length >= 0x22) BitConverter.GetBytes((ushort)configured).CopyTo(s, 0x20);
            // A string set, so the parser has to find the double zero after it.
            return s.Take(length).Concat(new byte[] { (byte)'D', (byte)'I', (byte)'M', (byte)'M', 0, 0 }).ToArray();
        }
    }

    /// <summary>
    /// A made-up hardware folder in the temp directory that HARDWARE_ROOT points at while it lives.
    /// </summary>
    internal sealed class HardwareTree : IDisposable
    {
        /// <summary>
        /// A new Guid gives each tree its own folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "kelvin-" + Guid.NewGuid().ToString("N"));

        public HardwareTree()
        {
            Directory.CreateDirectory(_root);
            Environment.SetEnvironmentVariable("HARDWARE_ROOT", _root);
        }

        public string Chips
        {
            get { return Path.Combine(_root, "sys/class/hwmon"); }
        }

        public HardwareTree Write(string path, string text)
        {
            return Write(path, new System.Text.UTF8Encoding(false).GetBytes(text));
        }

        public HardwareTree Write(string path, byte[] data)
        {
            string full = Path.Combine(_root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            // WriteAllBytes replaces an existing file, and the tests rely on this to change a
            // reading between refreshes.
            File.WriteAllBytes(full, data);
            return this;
        }

        /// <summary>
        /// Writes the hwmon chip hwmonN with its name and files given as "file=content".
        /// </summary>
        public HardwareTree Chip(int n, string name, params string[] files)
        {
            string dir = "sys/class/hwmon/hwmon" + n + "/";
            Write(dir + "name", name + "\n");
            foreach (string file in files)
            {
                int eq = file.IndexOf('=');
                // Content is split at the first '=', so it may itself contain '='. An entry with
                // no '=' makes Substring throw. The added newline is trimmed by the stub.
                Write(dir + file.Substring(0, eq), file.Substring(eq + 1) + "\n");
            }
            return this;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HARDWARE_ROOT", null);
            // The variable is cleared first, so HARDWARE_ROOT no longer names this folder even if
            // the recursive delete throws.
            Directory.Delete(_root, true);
        }
    }
}
