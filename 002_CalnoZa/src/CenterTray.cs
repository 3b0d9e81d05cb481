/*
 * Runs the notification-area icon and its context menu, which opens Center pages through the
 * supplied openCenter callback, flips input options, switches schemas and reports results as
 * balloon tips. The constructor builds the menu, applies a palette chosen from the registry theme
 * setting, and starts a 4-second timer. On each tick, Poll restarts the server process if it is
 * missing, then reapplies theme and icon when either changed. Background work posts its results
 * back to the UI thread through the hidden invoker control. The busy flag lets only one schema
 * switch or bridge run be in flight at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CalnoZa {
    // Notification-area surface: minimal, pure-C# tray menu (no WPF). It opens the
    // settings Center for the deep pages and runs quick actions directly.
    internal sealed class CenterTray : IDisposable {
        private readonly string root;
        private readonly NotifyIcon notify;
        private readonly ContextMenuStrip menu;
        private readonly Timer timer;
        private readonly TrayHeaderItem header;
        /// <summary>
        /// Every glyph-bearing item is kept here so ApplyTheme can recolour all of them, the schema
        /// submenu parent included.
        /// </summary>
        private readonly List<ToolStripMenuItem> glyphItems = new List<ToolStripMenuItem>();
        private TrayMenuItem schemaItem;
        private TrayMenuItem asciiItem, punctItem, widthItem, tradItem;
        /// <summary>
        /// Keeps each item's glyph code, because the glyph bitmap is rebuilt from this code
        /// whenever the palette or the enabled state changes.
        /// </summary>
        private readonly Dictionary<ToolStripMenuItem, string> glyphCodes = new Dictionary<ToolStripMenuItem, string>();
        private TrayPalette pal;
        /// <summary>
        /// busy is set on the UI thread and cleared on the UI thread once a task finishes; it stays
        /// true while a task is in flight.
        /// </summary>
        private bool running, dark, busy;
        private readonly string version;
        private IntPtr iconHandle = IntPtr.Zero;
        private readonly Control invoker; // marshals background-task callbacks onto the UI thread.
        private readonly Action<string> openCenter; // invokes the Pages/Center window.
        private readonly Action shutdown; // tears down the (window-less) center host.
        private bool disposed;
        /// <summary>
        /// Starts at MinValue so the first Poll that finds the server missing can start it at once.
        /// </summary>
        private DateTime lastStartAttempt = DateTime.MinValue;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr h);

        public CenterTray(Action<string> openCenter, Action shutdown) {
            this.openCenter = openCenter;
            this.shutdown = shutdown;
            root = Backend.InstallDir;
            version = Backend.ImeVersion();
            // CreateControl forces the window handle to exist now, which BeginInvoke needs when
            // called from worker threads.
            invoker = new Control();
            invoker.CreateControl();
            dark = IsDarkTheme();
            pal = dark ? TrayPalette.DarkPalette() : TrayPalette.Light();
            running = ServerRunning();

            menu = new ContextMenuStrip {
                Font = new Font("Microsoft YaHei UI", 9.75f),
                ShowImageMargin = false,
                ShowCheckMargin = false,
                Padding = new Padding(0, 4, 0, 4),
                MinimumSize = new Size(266, 0),
            };
            // Polling and refreshing on Opening means the header and the toggle marks show current
            // state when the menu appears, not state up to 4 seconds old.
            menu.Opening += delegate { Poll(); RefreshToggleState(); };
            header = new TrayHeaderItem { Pal = pal, Version = version, Running = running };
            menu.Items.Add(header);
            AddItem("打开设置中心", "\uE713", () => openCenter("overview"), bold: true);
            AddItem("输入与方案", "\uE765", () => openCenter("input"), bold: false);

            schemaItem = new TrayMenuItem("输入方案") { Pal = pal, ShowArrow = true };
            glyphItems.Add(schemaItem);
            glyphCodes[schemaItem] = "\uE8AB";
            // The submenu is rebuilt on every open, so schema list and current schema are re-read
            // each time.
            schemaItem.DropDownOpening += delegate { BuildSchemaMenu(); };
            menu.Items.Add(schemaItem);
            menu.Items.Add(new ToolStripSeparator());

            // The numbers passed to ToggleState are option indexes for Backend.ToggleOption;
            // RefreshToggleState reads the same options back as the bits 1, 2, 4 and 8.
            asciiItem = AddItem("英文输入 · Shift", "\uE774", () => ToggleState(0), bold: false);
            punctItem = AddItem("英文标点 · Ctrl+.", "\uE765", () => ToggleState(1), bold: false);
            widthItem = AddItem("全角字符 · Shift+Space", "\uE740", () => ToggleState(2), bold: false);
            tradItem = AddItem("繁体输出 · Ctrl+Shift+F", "\uE8AB", () => ToggleState(3), bold: false);
            menu.Items.Add(new ToolStripSeparator());

            AddItem("检查更新", "\uE895", () => openCenter("update"), bold: false);
            menu.Items.Add(new ToolStripSeparator());
            AddItem("退出", "\uE711", () => shutdown(), bold: false);

            // Must run after all items exist, because it creates the glyph bitmaps for everything
            // in glyphItems.
            ApplyTheme();

            notify = new NotifyIcon { Text = "CalnoZa", ContextMenuStrip = menu };
            // Only left clicks open the Center; right clicks fall through to the ContextMenuStrip.
            notify.MouseClick += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) openCenter("overview"); };
            UpdateIcon();
            notify.Visible = true;

            // A Windows Forms timer ticks on the UI thread, so Poll can touch menu items directly.
            timer = new Timer { Interval = 4000 };
            timer.Tick += delegate { Poll(); };
            timer.Start();
        }

        /// <summary>
        /// Rebuilds the schema submenu from Backend.GetInputSettings, marking the current schema
        /// with a check glyph and adding a link to the schema settings page.
        /// </summary>
        private void BuildSchemaMenu() {
            // Glyph bitmaps of the previous items are disposed before Clear, because Clear would
            // drop the items without releasing them.
            foreach (ToolStripItem it in schemaItem.DropDownItems) {
                var mi = it as TrayMenuItem;
                if (mi != null && mi.Glyph != null) { mi.Glyph.Dispose(); mi.Glyph = null; }
            }
            schemaItem.DropDownItems.Clear();
            var sub = schemaItem.DropDown as ToolStripDropDownMenu;
            if (sub != null) {
                sub.ShowImageMargin = false;
                sub.ShowCheckMargin = false;
                sub.Renderer = new TrayRenderer(pal);
                sub.BackColor = pal.Bg;
                sub.Font = menu.Font;
                sub.Padding = new Padding(0, 4, 0, 4);
            }
            var schemaList = new List<string>();
            try {
                var d = Backend.GetInputSettings();
                // Any failure to read or enumerate schemaList leaves the list empty, which shows
                // the disabled placeholder item.
                foreach (var x in (System.Collections.IEnumerable)d["schemaList"]) schemaList.Add(Convert.ToString(x));
            } catch { }
            if (schemaList.Count == 0) {
                var t = new TrayMenuItem("（暂无可用方案）") { Pal = pal };
                t.Enabled = false;
                schemaItem.DropDownItems.Add(t);
                return;
            }
            string cur = Backend.PreviouslySelectedSchema();
            // Falls back to the first listed schema when nothing was saved or the saved id is no
            // longer offered; with list [wubi86, luna_pinyin] and saved id stroke, cur becomes
            // wubi86.
            if (cur.Length == 0 || !schemaList.Contains(cur)) cur = schemaList[0];
            schemaItem.Text = "输入方案 · " + SchemaLabel(cur, cur);
            foreach (string sid in schemaList) {
                // A per-iteration copy gives each Click handler its own schema id.
                var captured = sid;
                var mi = new TrayMenuItem(SchemaLabel(sid, cur)) { Pal = pal };
                if (sid == cur) mi.Glyph = TrayGlyphs.Make("\uE73E", pal.Accent);
                mi.Click += delegate { SwitchSchemaAsync(captured); };
                schemaItem.DropDownItems.Add(mi);
            }
            schemaItem.DropDownItems.Add(new ToolStripSeparator());
            var more = new TrayMenuItem("方案设置…") { Pal = pal };
            more.Glyph = TrayGlyphs.Make("\uE713", pal.Accent);
            more.Click += delegate { openCenter("input"); };
            schemaItem.DropDownItems.Add(more);
        }

        /// <summary>
        /// Runs Backend.SwitchSchema on a worker thread and reports the outcome in a balloon on the
        /// UI thread.
        /// </summary>
        private void SwitchSchemaAsync(string id) {
            if (busy) { Balloon("任务进行中", "请等待当前任务完成", ToolTipIcon.Info); return; }
            busy = true;
            try { System.Threading.Tasks.Task.Factory.StartNew(() => {
                Exception err = null;
                try { Backend.SwitchSchema(id); } catch (Exception ex) { err = ex; }
                // busy is cleared inside the posted delegate so it changes only on the UI thread;
                // if posting fails, it is cleared here instead so later switches are not blocked.
                try { invoker.BeginInvoke((MethodInvoker)delegate {
                    busy = false;
                    if (err == null) Balloon("已切换输入方案", SchemaLabel(id, id) + " 已设为默认并生效", ToolTipIcon.Info);
                    else Balloon("切换失败", err.Message, ToolTipIcon.Warning);
                }); } catch { busy = false; }
            }); } catch (Exception ex) { busy = false; Balloon("切换失败", ex.Message, ToolTipIcon.Warning); }
        }

        /// <summary>
        /// Toggles on a worker thread without the busy gate, then refreshes the check marks on the
        /// UI thread from the new state.
        /// </summary>
        private void ToggleState(uint option) {
            System.Threading.Tasks.Task.Factory.StartNew(delegate {
                Backend.ToggleOption(option);
                try { invoker.BeginInvoke((MethodInvoker)delegate { RefreshToggleState(); }); } catch { }
            });
        }

        /// <summary>
        /// Decodes the option bitmask: 1 ascii, 2 punctuation, 4 full width, 16 traditional
        /// available, and 8 set means traditional is off. For state 21 (16+4+1): ascii and width
        /// on, punctuation off, traditional available with bit 8 clear, so traditional is shown on.
        /// </summary>
        private void RefreshToggleState() {
            uint state = 0;
            state = Backend.GetOptionState();
            bool ascii = (state & 1) != 0;
            bool punct = (state & 2) != 0;
            bool width = (state & 4) != 0;
            bool hasTrad = (state & 16) != 0;
            bool trad = hasTrad && (state & 8) == 0;
            asciiItem.IsCurrent = ascii;
            punctItem.IsCurrent = punct;
            widthItem.IsCurrent = width;
            bool wasEnabled = tradItem.Enabled;
            tradItem.IsCurrent = trad;
            // The traditional item's glyph is rebuilt only when its enabled state flips, so it
            // turns accent or muted to match; the old bitmap is disposed after the swap.
            if (wasEnabled != hasTrad) {
                tradItem.Enabled = hasTrad;
                var old = tradItem.Glyph;
                tradItem.Glyph = TrayGlyphs.Make(glyphCodes[tradItem], hasTrad ? pal.Accent : pal.Muted);
                if (old != null) old.Dispose();
            }
            asciiItem.Invalidate(); punctItem.Invalidate(); widthItem.Invalidate(); tradItem.Invalidate();
        }

        /// <summary>
        /// Maps known schema ids to display names; any other id is shown as is.
        /// </summary>
        private static string SchemaLabel(string id, string current) {
            switch (id) {
                case "luna_pinyin_simp": return "Uni拼音·简化字";
                case "luna_pinyin": return "Uni拼音";
                case "pinyin_simp": return "Uni拼音·袖珍";
                case "double_pinyin_flypy": return "小鹤双拼";
                case "double_pinyin": return "自然码双拼";
                case "double_pinyin_mspy": return "微软双拼";
                case "double_pinyin_abc": return "智能 ABC 双拼";
                case "double_pinyin_pyjj": return "拼音加加双拼";
                case "double_pinyin_st": return "四通双拼";
                case "wubi86": return "五笔 86";
                case "wubi_pinyin": return "五笔拼音混输";
                case "wubi_trad": return "五笔·简入繁出";
                case "stroke": return "五笔画（反查）";
                default: return id;
            }
        }

        /// <summary>
        /// Creates a menu item, registers its glyph code for theming and appends it to the root
        /// menu; the bold variant gets its own derived font.
        /// </summary>
        private TrayMenuItem AddItem(string text, string glyph, Action act, bool bold) {
            var it = new TrayMenuItem(text) { Pal = pal };
            if (bold) it.Font = new Font(menu.Font, FontStyle.Bold);
            it.Click += delegate { act(); };
            glyphItems.Add(it);
            glyphCodes[it] = glyph;
            menu.Items.Add(it);
            return it;
        }

        /// <summary>
        /// A stored 0 for AppsUseLightTheme means dark mode; a missing value defaults to 1 (light),
        /// and any read error also yields light.
        /// </summary>
        private static bool IsDarkTheme() {
            try {
                object v = Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "AppsUseLightTheme", 1);
                return Convert.ToInt32(v) == 0;
            } catch { return false; }
        }

        /// <summary>
        /// The server counts as running when at least one process with that name exists.
        /// </summary>
        private static bool ServerRunning() {
            try { return Process.GetProcessesByName("CalnoZaServer").Length > 0; } catch { return false; }
        }

        // Self-healing backend: when the server is not running, start it again —
        // at most once every 10s so we never spin a respawn loop.
        private void Poll() {
            if (disposed) return;
            bool cur = ServerRunning();
            // Restarts are throttled: with the server down, attempts happen at most once per 10
            // seconds, e.g. polls at 0, 4, 8, 12 seconds start the server only at 0 and 12.
            if (!cur && (DateTime.Now - lastStartAttempt).TotalSeconds > 10) {
                lastStartAttempt = DateTime.Now;
                try {
                    string exe = Path.Combine(root, "CalnoZaServer.exe");
                    // The executable is started only if it exists, hidden, with the install folder
                    // as working directory; launch errors are swallowed and retried after the
                    // throttle.
                    if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root });
                } catch { }
            }
            bool d = IsDarkTheme();
            if (d != dark) { dark = d; ApplyTheme(); }
            // A running-state change redraws the tray icon and reapplies the theme so the menu
            // reflects it.
            if (cur != running) { running = cur; UpdateIcon(); ApplyTheme(); }
            header.Running = running;
            header.Invalidate();
            notify.Text = "CalnoZa · " + (running ? "运行中" : "已停止");
        }

        /// <summary>
        /// Replaces the palette and renderer, then regenerates every glyph in accent or muted
        /// colour depending on whether its item is enabled.
        /// </summary>
        private void ApplyTheme() {
            pal = dark ? TrayPalette.DarkPalette() : TrayPalette.Light();
            menu.Renderer = new TrayRenderer(pal);
            menu.BackColor = pal.Bg;
            header.Pal = pal;
            foreach (ToolStripMenuItem it in glyphItems) {
                var tm = (TrayMenuItem)it;
                tm.Pal = pal;
                var old = tm.Glyph;
                tm.Glyph = TrayGlyphs.Make(glyphCodes[it], it.Enabled ? pal.Accent : pal.Muted);
                if (old != null) old.Dispose();
            }
            menu.Invalidate();
        }

        /// <summary>
        /// Draws a new 32-pixel icon for the running state and swaps it in before releasing the old
        /// one, so the tray never shows a released icon.
        /// </summary>
        private void UpdateIcon() {
            Bitmap bm = TrayIcons.Draw(running, 32);
            // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not own, so the
            // handle is kept in iconHandle and freed with DestroyIcon on the next swap or on
            // Dispose.
            IntPtr h = bm.GetHicon();
            Icon ic = Icon.FromHandle(h);
            Icon prev = notify.Icon;
            notify.Icon = ic;
            if (prev != null) prev.Dispose();
            if (iconHandle != IntPtr.Zero) TrayIconsDestroy(iconHandle);
            iconHandle = h;
            bm.Dispose();
        }

        private static void TrayIconsDestroy(IntPtr h) { DestroyIcon(h); }

        // ---- Background bridge run (tray-only actions) ----
        private void RunBridge(string args, ToolStripMenuItem item, string okTitle, string okMsg) {
            if (busy) { Balloon("任务进行中", "请等待当前同步任务完成", ToolTipIcon.Info); return; }
            busy = true;
            string orig = item.Text;
            item.Enabled = false;
            item.Text = orig + "…";
            var output = new StringBuilder();
            try {
                var psi = new ProcessStartInfo();
                psi.FileName = Path.Combine(root, "CalnoZaBridge.exe");
                psi.Arguments = args;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.StandardOutputEncoding = System.Text.Encoding.UTF8; // task output carries Chinese text
                psi.WorkingDirectory = root;
                var proc = new Process();
                proc.StartInfo = psi;
                proc.EnableRaisingEvents = true;
                // Lines arrive on a worker thread through asynchronous reading; null marks the end
                // of the stream.
                proc.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) output.AppendLine(e.Data); };
                proc.Exited += delegate {
                    // WaitForExit without a timeout also waits for the asynchronous output reads
                    // to finish, so output is complete before it is inspected.
                    proc.WaitForExit();
                    string all = output.ToString();
                    // Success needs exit code 0 and no quoted error key anywhere in the output.
                    bool ok = proc.ExitCode == 0 && !all.Contains("\"error\"");
                    string err = ExtractError(all);
                    try {
                        invoker.BeginInvoke((MethodInvoker)delegate {
                            busy = false;
                            item.Enabled = true;
                            item.Text = orig;
                            if (ok) Balloon(okTitle, okMsg, ToolTipIcon.Info);
                            else Balloon(okTitle.Replace("完成", "失败"), err.Length > 0 ? err : "操作未完成，请稍后重试", ToolTipIcon.Warning);
                        });
                    } catch { }
                    // The process is disposed from its own Exited handler, after its exit code has
                    // been read.
                    proc.Dispose();
                };
                proc.Start();
                proc.BeginOutputReadLine();
            } catch (Exception ex) {
                busy = false;
                item.Enabled = true;
                item.Text = orig;
                Balloon("无法启动任务", ex.Message, ToolTipIcon.Warning);
            }
        }

        /// <summary>
        /// Returns the error field of a JSON object, or an empty string for non-JSON output or an
        /// object without that field.
        /// </summary>
        private static string ExtractError(string json) {
            // JSON responses carry {"error":"…"}; surface it. Plain text uses the
            // exit code and the generic failure message instead of echoing the whole json.
            try {
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                if (d != null && d.ContainsKey("error")) return Convert.ToString(d["error"]);
            } catch { }
            return "";
        }

        /// <summary>
        /// Shows a 3.5-second balloon; each call overwrites the previous title, text and icon.
        /// </summary>
        private void Balloon(string title, string msg, ToolTipIcon icon) {
            notify.BalloonTipTitle = title;
            notify.BalloonTipText = msg;
            notify.BalloonTipIcon = icon;
            notify.ShowBalloonTip(3500);
        }

        /// <summary>
        /// Repeat calls do nothing once disposed is set, and Poll also checks that flag.
        /// </summary>
        public void Dispose() {
            if (disposed) return;
            disposed = true;
            timer.Stop();
            timer.Dispose();
            // Hiding before disposal removes the icon from the notification area straight away.
            notify.Visible = false;
            notify.Dispose();
            menu.Dispose();
            if (iconHandle != IntPtr.Zero) { DestroyIcon(iconHandle); iconHandle = IntPtr.Zero; }
            if (invoker != null) invoker.Dispose();
        }
    }
}
