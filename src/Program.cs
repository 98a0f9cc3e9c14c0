using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Management;
using System.Text;
using System.Windows.Forms;
using LibreHardwareMonitor.Hardware;

namespace HardwareMonitor
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
#if NETCOREAPP
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // An exception from building the form ends in a message box instead of an unhandled
            // crash.
            try
            {
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show("The monitor could not start:\n\n" + ex.Message,
                    "Kelvin", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    // Visitor required by LibreHardwareMonitor to refresh sensor values.
    internal class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer)
        {
            computer.Traverse(this);
        }
        /// <summary>
        /// Each hardware updates before its sub-hardware is visited, so nested sensors refresh on
        /// the same pass as their parent.
        /// </summary>
        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (IHardware sub in hardware.SubHardware) sub.Accept(this);
        }
        public void VisitSensor(ISensor sensor) { }
        public void VisitParameter(IParameter parameter) { }
    }

    internal class MetricCard
    {
        public Panel Root;
        public Label Header;
        public Label UsageValue;
        public Label ClockValue;
        public Label TempValue;
        public Panel BarFill;
        public Panel BarTrack;
        public Color Accent;
    }

    internal class MainForm : Form
    {
        // Palette
        private static readonly Color ColBg = Color.FromArgb(24, 25, 31);
        private static readonly Color ColCard = Color.FromArgb(38, 40, 49);
        private static readonly Color ColTrack = Color.FromArgb(52, 55, 66);
        private static readonly Color ColText = Color.FromArgb(232, 234, 240);
        private static readonly Color ColSub = Color.FromArgb(150, 154, 166);
        private static readonly Color ColCpu = Color.FromArgb(79, 195, 247);
        private static readonly Color ColGpu = Color.FromArgb(129, 199, 132);
        private static readonly Color ColRam = Color.FromArgb(255, 183, 77);
        private static readonly Color ColTemp = Color.FromArgb(239, 121, 138);

        private readonly Computer _computer;
        private readonly UpdateVisitor _visitor = new UpdateVisitor();
        private readonly Timer _timer = new Timer();

        private MetricCard _cpu, _gpu, _ram;
        private Label _tempsLabel;
        private Label _status;
        private string _ramSpeed = "";
        private string _cpuName = "CPU";
        private string _gpuName = "GPU";

        public MainForm()
        {
            Text = "Kelvin";
            LoadAppIcon();
            BackColor = ColBg;
            ForeColor = ColText;
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(468, 720);
            AutoScaleMode = AutoScaleMode.Dpi;

            _computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMemoryEnabled = true,
                IsMotherboardEnabled = true,
                IsControllerEnabled = true,
                IsStorageEnabled = true,
                IsNetworkEnabled = false
            };
            _computer.Open();

            _ramSpeed = ReadRamSpeed();
            // Needs Open to have filled the hardware list, and must come before BuildUi, which
            // reads the discovered names into the card headers.
            DiscoverNames();
            BuildUi();

            _computer.Accept(_visitor);
            // Run one refresh immediately so the cards show values before the first timer tick,
            // which comes a second later.
            Tick(null, null);

            _timer.Interval = 1000;
            _timer.Tick += Tick;
            _timer.Start();

            // The timer stops before the computer closes, so no Tick runs against closed hardware.
            // Failures are swallowed so closing the form never throws.
            FormClosed += (s, e) =>
            {
                try { _timer.Stop(); } catch { }
                try { _computer.Close(); } catch { }
            };
        }

        // ------------------------------------------------------------------ UI

        private void LoadAppIcon()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                string name = null;
                foreach (string res in asm.GetManifestResourceNames())
                {
                    // Matched by suffix because manifest resource names carry a namespace prefix.
                    // The first match wins.
                    if (res.EndsWith("appicon.ico", StringComparison.OrdinalIgnoreCase)) { name = res; break; }
                }
                if (name != null)
                {
                    using (var s = asm.GetManifestResourceStream(name))
                        if (s != null) Icon = new Icon(s);
                }
            }
            catch { /* fall back to default icon */ }
        }

        private void BuildUi()
        {
            int pad = 14;
            // For example, 468 - 2 × 14 = 440.
            int w = ClientSize.Width - pad * 2;
            int y = pad;

            var title = new Label
            {
                Text = "KELVIN",
                Font = new Font("Segoe UI", 13.5F, FontStyle.Bold),
                ForeColor = ColText,
                AutoSize = true,
                Location = new Point(pad, y)
            };
            Controls.Add(title);
            y += 40;

            _cpu = MakeCard("CPU", _cpuName, ColCpu, pad, ref y, w, hasBar: true);
            _gpu = MakeCard("GPU", _gpuName, ColGpu, pad, ref y, w, hasBar: true);
            _ram = MakeCard("RAM", "", ColRam, pad, ref y, w, hasBar: true);

            var sensorsTitle = new Label
            {
                Text = "ALL TEMPERATURE SENSORS",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = ColTemp,
                AutoSize = true,
                Location = new Point(pad + 2, y)
            };
            Controls.Add(sensorsTitle);
            y += 24;

            // The height takes what remains below, leaving 22 pixels for the status line placed 20
            // pixels above the bottom.
            var panel = new Panel
            {
                Location = new Point(pad, y),
                Size = new Size(w, ClientSize.Height - y - pad - 22),
                BackColor = ColCard,
                AutoScroll = true,
                Padding = new Padding(10, 8, 10, 8)
            };
            Controls.Add(panel);

            // A maximum width with zero height lets the text wrap and grow downward. The panel's
            // AutoScroll then scrolls it.
            _tempsLabel = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(w - 28, 0),
                Font = new Font("Consolas", 9.5F),
                ForeColor = ColText,
                Location = new Point(0, 0)
            };
            panel.Controls.Add(_tempsLabel);

            _status = new Label
            {
                AutoSize = true,
                ForeColor = ColSub,
                Font = new Font("Segoe UI", 8F),
                Location = new Point(pad, ClientSize.Height - 20)
            };
            Controls.Add(_status);
        }

        private MetricCard MakeCard(string tag, string name, Color accent,
                                    int x, ref int y, int width, bool hasBar)
        {
            var card = new MetricCard { Accent = accent };
            var root = new Panel
            {
                Location = new Point(x, y),
                Size = new Size(width, 118),
                BackColor = ColCard
            };
            Controls.Add(root);
            card.Root = root;

            var bar = new Panel { BackColor = accent, Location = new Point(0, 0), Size = new Size(4, root.Height) };
            root.Controls.Add(bar);

            var tagLbl = new Label
            {
                Text = tag,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = accent,
                AutoSize = true,
                Location = new Point(16, 10)
            };
            root.Controls.Add(tagLbl);

            var nameLbl = new Label
            {
                Text = name,
                Font = new Font("Segoe UI", 9F),
                ForeColor = ColSub,
                AutoSize = true,
                MaximumSize = new Size(width - 70, 0),
                Location = new Point(58, 11)
            };
            root.Controls.Add(nameLbl);
            card.Header = nameLbl;

            // Three equal columns after a 24-pixel margin. For example, a 440-pixel card gives 138
            // per column.
            int col = (width - 24) / 3;
            card.UsageValue = AddMetric(root, "Usage", 16, col);
            // The RAM card labels its middle column "Speed" because it shows the module speed, not
            // a live clock.
            card.ClockValue = AddMetric(root, tag == "RAM" ? "Speed" : "Clock", 16 + col, col);
            card.TempValue = AddMetric(root, "Temp", 16 + col * 2, col);

            if (hasBar)
            {
                var track = new Panel
                {
                    BackColor = ColTrack,
                    Location = new Point(16, 100),
                    Size = new Size(width - 32, 6)
                };
                root.Controls.Add(track);
                card.BarTrack = track;
                var fill = new Panel
                {
                    BackColor = accent,
                    Location = new Point(0, 0),
                    Size = new Size(0, 6)
                };
                track.Controls.Add(fill);
                card.BarFill = fill;
            }

            // Advances the shared cursor past this card plus a 12-pixel gap, so the next card
            // stacks below.
            y += root.Height + 12;
            return card;
        }

        private Label AddMetric(Panel parent, string caption, int x, int colW)
        {
            var cap = new Label
            {
                Text = caption.ToUpper(CultureInfo.InvariantCulture),
                Font = new Font("Segoe UI", 7.5F),
                ForeColor = ColSub,
                AutoSize = true,
                Location = new Point(x, 44)
            };
            parent.Controls.Add(cap);

            var val = new Label
            {
                Text = "—",
                Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold),
                ForeColor = ColText,
                AutoSize = true,
                Location = new Point(x - 1, 58)
            };
            parent.Controls.Add(val);
            return val;
        }

        // --------------------------------------------------------------- data

        private void DiscoverNames()
        {
            var cpu = FindHardware(HardwareType.Cpu);
            if (cpu != null) _cpuName = cpu.Name;
            var gpu = FindGpu();
            if (gpu != null) _gpuName = gpu.Name;
        }

        private void Tick(object sender, EventArgs e)
        {
            _computer.Accept(_visitor);

            var cpu = FindHardware(HardwareType.Cpu);
            var gpu = FindGpu();
            var mem = FindMemory();

            // CPU
            if (cpu != null)
            {
                // The "CPU Total" sensor is preferred. If it is absent or has no value, the
                // highest load sensor stands in.
                float? load = Named(cpu, SensorType.Load, "CPU Total") ?? MaxOf(cpu, SensorType.Load);
                float? clock = MaxClock(cpu);
                float? temp = CpuTemp(cpu);
                SetCard(_cpu, Pct(load), Mhz(clock), Deg(temp), load);
            }

            // GPU
            if (gpu != null)
            {
                // The header is refreshed every tick with the current GPU name.
                _gpu.Header.Text = gpu.Name;
                float? load = Named(gpu, SensorType.Load, "GPU Core") ?? MaxOf(gpu, SensorType.Load);
                float? clock = Named(gpu, SensorType.Clock, "GPU Core") ?? MaxOf(gpu, SensorType.Clock);
                float? temp = Named(gpu, SensorType.Temperature, "GPU Core") ?? MaxOf(gpu, SensorType.Temperature);
                SetCard(_gpu, Pct(load), Mhz(clock), Deg(temp), load);
            }

            // RAM
            if (mem != null)
            {
                float? used = Named(mem, SensorType.Data, "Memory Used");
                float? avail = Named(mem, SensorType.Data, "Memory Available");
                float? loadPct = null;
                if (used != null && avail != null)
                {
                    // Total is used plus available. For example, 6.0 used and 10.0 available gives
                    // 16.0 total, 37.5 %, and a header of "6.0 / 16.0 GB".
                    float total = used.Value + avail.Value;
                    if (total > 0) loadPct = (used.Value / total) * 100f;
                    _ram.Header.Text = string.Format(CultureInfo.InvariantCulture, "{0:0.0} / {1:0.0} GB", used.Value, total);
                }
                // Falls back to the "Memory" load sensor when either data sensor is missing or the
                // total is zero.
                if (loadPct == null) loadPct = Named(mem, SensorType.Load, "Memory");
                // The RAM temperature is set to "—" here and then replaced below by the hottest
                // memory sensor, if any.
                SetCard(_ram, Pct(loadPct), _ramSpeed == "" ? "—" : _ramSpeed, "—", loadPct);

                float? temp = MaxOf(mem, SensorType.Temperature);
                _ram.TempValue.Text = Deg(temp);
            }

            // All temperature sensors
            _tempsLabel.Text = BuildTempList();

            _status.Text = "Updated " + DateTime.Now.ToString("HH:mm:ss") + "   •   refresh 1s";
        }

        private void SetCard(MetricCard c, string usage, string mid, string temp, float? loadPct)
        {
            c.UsageValue.Text = usage;
            c.ClockValue.Text = mid;
            c.TempValue.Text = temp;

            if (c.BarFill != null && c.BarTrack != null)
            {
                // A missing load gives an empty bar. Clamping to 0..100 keeps the fill inside its
                // track.
                float pct = loadPct ?? 0f;
                if (pct < 0) pct = 0;
                if (pct > 100) pct = 100;
                // The width is truncated. For example, a 408-pixel track at 37.5 % gives 153
                // pixels.
                c.BarFill.Width = (int)(c.BarTrack.Width * (pct / 100f));
            }
        }

        private string BuildTempList()
        {
            // Gather every temperature sensor from every hardware group.
            var temps = new List<ISensor>();
            foreach (var hw in _computer.Hardware)
                CollectTemps(hw, temps);

            var sb = new StringBuilder();
            string currentParent = null;
            foreach (var s in temps)
            {
                string parent = s.Hardware.Name;
                // A hardware-name heading is written each time the name changes between
                // consecutive sensors, with a blank line before every heading except the first.
                if (parent != currentParent)
                {
                    if (currentParent != null) sb.AppendLine();
                    sb.AppendLine(parent);
                    currentParent = parent;
                }
                string val = s.Value.HasValue
                    ? s.Value.Value.ToString("0.0", CultureInfo.InvariantCulture) + " °C"
                    : "  —";
                string name = s.Name;
                // Names are cut to 26 characters and padded to 27, with values right-aligned in 9,
                // so columns line up in the monospaced font.
                if (name.Length > 26) name = name.Substring(0, 26);
                sb.AppendLine("   " + name.PadRight(27) + val.PadLeft(9));
            }
            // Checked after the loop. With no sensors the builder is empty and this hint replaces
            // it.
            if (temps.Count == 0)
                return "No temperature sensors reported.\r\n\r\nIf this stays empty, make sure the app\r\nis running as Administrator.";
            return sb.ToString();
        }

        /// <summary>
        /// Depth-first, so each hardware's own sensors come before those of its sub-hardware.
        /// </summary>
        private void CollectTemps(IHardware hw, List<ISensor> outList)
        {
            foreach (var s in hw.Sensors)
                if (s.SensorType == SensorType.Temperature)
                    outList.Add(s);
            foreach (var sub in hw.SubHardware)
                CollectTemps(sub, outList);
        }

        // ----------------------------------------------------------- helpers

        private IHardware FindHardware(HardwareType t)
        {
            foreach (var hw in _computer.Hardware)
                if (hw.HardwareType == t) return hw;
            return null;
        }

        /// <summary>
        /// Scores are Nvidia 3, AMD 2, Intel 1, and other types are skipped. The strict comparison
        /// keeps the first of equal scores. Returns null when no GPU is present.
        /// </summary>
        private IHardware FindGpu()
        {
            // Prefer discrete GPU over an integrated one.
            IHardware best = null;
            int score = -1;
            foreach (var hw in _computer.Hardware)
            {
                int s;
                switch (hw.HardwareType)
                {
                    case HardwareType.GpuNvidia: s = 3; break;
                    case HardwareType.GpuAmd: s = 2; break;
                    case HardwareType.GpuIntel: s = 1; break;
                    default: continue;
                }
                if (s > score) { score = s; best = hw; }
            }
            return best;
        }

        /// <summary>
        /// Returns the first memory hardware whose name lacks "Virtual". Otherwise it returns the
        /// first memory hardware found, or null if there is none.
        /// </summary>
        private IHardware FindMemory()
        {
            IHardware fallback = null;
            foreach (var hw in _computer.Hardware)
            {
                if (hw.HardwareType != HardwareType.Memory) continue;
                if (fallback == null) fallback = hw;
                if (hw.Name.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) < 0)
                    return hw;
            }
            return fallback;
        }

        private static bool IsGpu(HardwareType t)
        {
            return t == HardwareType.GpuNvidia || t == HardwareType.GpuAmd || t == HardwareType.GpuIntel;
        }

        /// <summary>
        /// The name match is exact and case-sensitive. A matching sensor without a value is passed
        /// over, so a later one with the same name can answer.
        /// </summary>
        private static float? Named(IHardware hw, SensorType type, string name)
        {
            foreach (var s in hw.Sensors)
                if (s.SensorType == type && s.Name == name)
                    if (s.Value.HasValue) return s.Value;
            return null;
        }

        /// <summary>
        /// Returns null when no sensor of the type currently has a value.
        /// </summary>
        private static float? MaxOf(IHardware hw, SensorType type)
        {
            float? best = null;
            foreach (var s in hw.Sensors)
            {
                if (s.SensorType != type) continue;
                if (!s.Value.HasValue) continue;
                if (best == null || s.Value.Value > best.Value) best = s.Value;
            }
            return best;
        }

        private static float? MaxClock(IHardware hw)
        {
            float? best = null;
            foreach (var s in hw.Sensors)
            {
                if (s.SensorType != SensorType.Clock) continue;
                if (!s.Value.HasValue) continue;
                // Clock sensors whose name contains "Bus" are skipped, so only the remaining
                // clocks compete for the maximum.
                if (s.Name.IndexOf("Bus", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (best == null || s.Value.Value > best.Value) best = s.Value;
            }
            return best;
        }

        private static float? CpuTemp(IHardware hw)
        {
            // Tried in this order, and the first with a value wins. After that comes any sensor
            // with "Package" in its name, and finally the hottest temperature.
            string[] preferred = { "Core (Tctl/Tdie)", "CPU Package", "Core Average", "CPU Cores" };
            foreach (var p in preferred)
            {
                var v = Named(hw, SensorType.Temperature, p);
                if (v != null) return v;
            }
            foreach (var s in hw.Sensors)
                if (s.SensorType == SensorType.Temperature &&
                    s.Name.IndexOf("Package", StringComparison.OrdinalIgnoreCase) >= 0 && s.Value.HasValue)
                    return s.Value;
            return MaxOf(hw, SensorType.Temperature);
        }

        private static string Pct(float? v)
        {
            // Math.Round rounds halves to even, so 42.5 shows as "42 %".
            return v == null ? "—" : Math.Round(v.Value).ToString(CultureInfo.InvariantCulture) + " %";
        }
        private static string Mhz(float? v)
        {
            return v == null ? "—" : Math.Round(v.Value).ToString(CultureInfo.InvariantCulture) + " MHz";
        }
        private static string Deg(float? v)
        {
            return v == null ? "—" : Math.Round(v.Value).ToString(CultureInfo.InvariantCulture) + " °C";
        }

        private static string ReadRamSpeed()
        {
            try
            {
                uint best = 0;
                // ConfiguredClockSpeed is preferred. Speed is used when it is missing or zero, and
                // the highest value across modules is kept.
                using (var searcher = new ManagementObjectSearcher("SELECT ConfiguredClockSpeed, Speed FROM Win32_PhysicalMemory"))
                {
                    foreach (ManagementBaseObject mo in searcher.Get())
                    {
                        uint spd = 0;
                        object conf = mo["ConfiguredClockSpeed"];
                        object normal = mo["Speed"];
                        if (conf != null) spd = Convert.ToUInt32(conf);
                        if (spd == 0 && normal != null) spd = Convert.ToUInt32(normal);
                        if (spd > best) best = spd;
                    }
                }
                if (best > 0) return best.ToString(CultureInfo.InvariantCulture) + " MHz";
            }
            catch { }
            // Returned when the query fails or every module reports zero. Tick shows this as "—".
            return "";
        }
    }
}
