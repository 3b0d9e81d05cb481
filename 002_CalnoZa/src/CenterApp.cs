/*
 * Runs a single-instance desktop control center. Run parses the command line and takes a per-user
 * named mutex. A later launch forwards its arguments over a per-user named pipe and then quits.
 * The running instance reads one line per pipe connection on a background thread and posts it to
 * the window's dispatcher, where HandleDeepLink turns it into a view switch, a sync or an exit.
 * The theme preference lives in the shared Settings dictionary: changing it re-applies the theme
 * and saves in the background. Closing the window only hides it, and ExitApp is the one path that
 * really shuts down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CalnoZa {
    internal partial class CenterApp {
        public System.Windows.Window Win;
        private Grid RootGrid;
        private StackPanel NavPanel;
        private Border UpdateBadge;
        private TextBlock UserAvatar;
        private TextBlock UserName;
        private TextBlock UserSub;
        private TextBlock ThemeLabel;
        private FrameworkElement ThemeIconLight;
        private FrameworkElement ThemeIconDark;
        /// <summary>
        /// Settings is filled by NormalizeSettings at startup. Its "theme" entry ("system", "light"
        /// or "dark") is read by ApplyThemeFromSettings and rewritten by CycleTheme and
        /// SetThemePref.
        /// </summary>
        public Dictionary<string, object> Status;
        public Dictionary<string, object> Settings;
        public Dictionary<string, object> Prefs;
        public Dictionary<string, object> UpdateInfo;
        public bool Updating = false;
        public bool DictLoaded = false;
        public bool DictBusy = false;
        /// <summary>
        /// HandleDeepLink sets this flag when a dict-view sync arrives while DictLoaded is still
        /// false.
        /// </summary>
        public bool PendingSync = false;
        private Border ToastBox;
        private TextBlock ToastText;
        private DispatcherTimer ToastTimer;
        private Grid ModalScrim;
        private TextBlock ModalTitle;
        private TextBlock ModalBody;
        private Button ModalOk;
        private Button ModalCancel;
        private TaskCompletionSource<bool> ModalTcs;
        private CenterTray tray;
        /// <summary>
        /// This process holds the mutex for its whole life, and ExitApp releases it.
        /// </summary>
        private Mutex mutex;
        private bool initialSync;
        private bool exitRequested;
        private bool startHidden;
        /// <summary>
        /// Set by ExitApp before Shutdown, so that the Closing handler stops cancelling the close.
        /// </summary>
        private bool exiting;
        private StackPanel ThemeSeg;
        private Grid contentRef;
        private Border LoginCard;
        private Border OverviewNotice;
        private Border CloudError;
        private Border CloudOk;
        private Border LoginError;
        private StackPanel StatusPanel;
        private TextBox LoginAccount;
        private PasswordBox LoginPassword;
        private CheckBox LoginRemember;
        private CheckBox LoginAuto;
        private Button LoginBtn;
        private Button CloudSyncBtn;
        private CheckBox CloudAutoLogin;
        private TextBlock StatAccount;
        private TextBlock StatAccountSub;
        private TextBlock StatAuth;
        private TextBlock StatAuthSub;
        private TextBlock StatVersion;
        private TextBlock StatDevice;
        private TextBlock CloudAutoHint;
        private StackPanel SchemaListPanel;
        private ComboBox SetPageSize;
        private ComboBox SetFontPoint;
        private ComboBox SetScheme;
        private ComboBox SetSchemeDark;
        private ComboBox SetShift;
        private CheckBox SetHorizontal;
        private CheckBox SetInline;
        private Border SettingsError;
        private Border SettingsOk;
        private TextBlock DictCount;
        private Border DictEmpty;
        private Border DictError;
        private Border DictOk;
        private Border SnapEmpty;
        private StackPanel DictListPanel;
        private StackPanel SnapListPanel;
        private ComboBox ImportTarget;
        private TextBlock CurVersion;
        private TextBlock NewVersion;
        private TextBlock ReleaseNotes;
        private TextBlock UpdateMeta;
        private TextBlock ProgressText;
        private Button BtnCheckUpdate;
        private Button BtnInstall;
        private Button BtnSkip;
        private CheckBox SetAutoCheck;
        private Border UpdateError;
        private Border UpdateOk;
        private Border UpdateCard;
        private Border UptodateCard;
        private Border ForceBadge;
        private StackPanel ProgressWrap;
        private Border ProgressFill;

        // ═══════════════════════════════════ 启动 ═══════════════════════════════════

        public void Run(string[] args) {
            // ParseArgs must run first, because exitRequested, startHidden, initialSync and
            // initialView all come from it.
            ParseArgs(args);

            // --action=exit：发给已在运行的实例，自己不留在任务栏
            if (exitRequested) {
                // An exit launch never touches the mutex. If no instance is running, the pipe
                // connect times out after 2.5 s, the error is swallowed, and the process simply
                // ends.
                SendToExisting(args);
                System.Windows.Application.Current.Shutdown();
                return;
            }

            // 只有一个窗口：第二次启动把参数转交给已运行的实例，然后静默退出。
            var createdNew = false;
            // initiallyOwned is true, so the first process owns the mutex at once. createdNew
            // comes back false when another process already created it under the same user name.
            mutex = new Mutex(true, "CalnoZaCenter.SingleInstance." + Environment.UserName, out createdNew);
            if (!createdNew) {
                SendToExisting(args);
                // This process never owned the mutex, so it only disposes its handle and does not
                // release it.
                mutex.Dispose();
                System.Windows.Application.Current.Shutdown();
                return;
            }

            Theme.Init();
            Settings = NormalizeSettings(Backend.GetInputSettings());
            Prefs = Backend.GetUpdatePrefs();
            // This runs before BuildShell, so ThemeLabel and ThemeSeg are still null here. Only
            // Theme.Apply takes effect, which is why the method checks both for null.
            ApplyThemeFromSettings();

            BuildShell();
            BuildViews();
            ActivateView(initialView);
            // Pipe messages are dispatched through Win and end in ActivateView, so the server
            // starts only after the window and views exist.
            StartPipeServer();

            // 托盘：打开指定页面 / 退出
            tray = new CenterTray(delegate (string v) {
                Win.Dispatcher.BeginInvoke(new Action(delegate () {
                    ShowAndActivate(v);
                }));
            }, delegate () {
                Win.Dispatcher.BeginInvoke(new Action(delegate () {
                    ExitApp();
                }));
            });

            if (!startHidden) {   // --tray：随系统开机静默等在托盘
                Win.Show();
                // Show alone would leave a minimized window minimized, so the state is restored to
                // Normal explicitly.
                if (Win.WindowState == WindowState.Minimized) Win.WindowState = WindowState.Normal;
            }

            // 关闭按钮 = 缩托盘；只有退出流程会真正关窗
            Win.Closing += delegate (object sender, System.ComponentModel.CancelEventArgs e) {
                if (exiting) return;
                e.Cancel = true;
                Win.Hide();
            };

            // This is fire-and-forget (async void); the window is already up while it runs.
            StartActivateHidden();
        }

        /// <summary>
        /// Accepts both --key=value and --key value. The spaced form takes the next argument only
        /// if it does not start with "--". Arguments without "--" are ignored. Example: ["--view",
        /// "dict", "--tray"] sets initialView to "dict", and "--tray" (no value) sets startHidden.
        /// </summary>
        private void ParseArgs(string[] args) {
            for (int i = 0; i < args.Length; i++) {
                var raw = args[i];
                string key = null, value = null;
                if (raw.StartsWith("--")) {
                    int eq = raw.IndexOf('=');
                    if (eq > 0) { key = raw.Substring(2, eq - 2); value = raw.Substring(eq + 1); }
                    else { key = raw.Substring(2); if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) value = args[++i]; }
                }
                if (key == "view" && value != null) initialView = value;
                if (key == "action" && value == "sync") initialSync = true;
                if (key == "action" && value == "exit") exitRequested = true;
                if (key == "tray") startHidden = true;
            }
            // Any view outside the five known names falls back to "overview". For example,
            // "--view=settings" opens the overview.
            if (initialView != "overview" && initialView != "input" && initialView != "dict" && initialView != "update" && initialView != "about")
                initialView = "overview";
        }

        /// <summary>
        /// Builds the one-line pipe message. It matches by prefix, and the spaced form always
        /// consumes the next argument. Example: ["--view", "dict", "--action", "sync"] gives
        /// "view=dict&amp;action=sync". With no arguments it gives "view=overview&amp;action=".
        /// </summary>
        private static string ArgsToMessage(string[] args) {
            string view = null, action = null;
            for (int i = 0; i < args.Length; i++) {
                var raw = args[i];
                if (raw.StartsWith("--view")) { int eq = raw.IndexOf('='); view = eq > 0 ? raw.Substring(eq + 1) : (i + 1 < args.Length ? args[++i] : null); }
                if (raw.StartsWith("--action")) { int eq = raw.IndexOf('='); action = eq > 0 ? raw.Substring(eq + 1) : (i + 1 < args.Length ? args[++i] : null); }
            }
            return "view=" + (view ?? "overview") + "&action=" + (action ?? "");
        }

        /// <summary>
        /// 把命令行参数转交给已在运行的实例，发出去就走、不等回应。
        /// </summary>
        private void SendToExisting(string[] args) {
            // Any failure, such as no listening server or a connect timeout, is swallowed, so the
            // launching process just exits.
            try {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out)) {
                    // 等待对方管道就绪，最多 2.5 秒
                    client.Connect(2500);
                    // The trailing newline ends the message, because the server reads exactly one
                    // line with ReadLine.
                    var data = Encoding.UTF8.GetBytes(ArgsToMessage(args) + "\n");
                    client.Write(data, 0, data.Length);
                    client.Flush();
                }
            } catch {
            }
        }

        private static string PipeName { get { return "CalnoZaCenter.Pipe." + Environment.UserName; } }

        /// <summary>
        /// Each loop pass creates a fresh server instance, accepts one client, reads one line and
        /// disposes it. After an error the loop sleeps 300 ms before retrying instead of spinning.
        /// </summary>
        private void StartPipeServer() {
            var t = new Thread(delegate () {
                while (true) {
                    try {
                        using (var server = new NamedPipeServerStream(PipeName, PipeDirection.In)) {
                            server.WaitForConnection();
                            using (var reader = new StreamReader(server, Encoding.UTF8)) {
                                var msg = reader.ReadLine();
                                // The reader thread is not the UI thread, so handling is posted to
                                // the window's dispatcher.
                                if (msg != null) Win.Dispatcher.BeginInvoke(new Action(delegate () { HandleDeepLink(msg); }));
                            }
                        }
                    } catch {
                        System.Threading.Thread.Sleep(300);
                    }
                }
            });
            // As a background thread it does not keep the process alive after Shutdown, even while
            // blocked in WaitForConnection.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Splits "k=v" pairs on '&amp;' and skips segments with no '=' or with an empty key. An
        /// empty view value keeps "overview". Exit returns at once, even if a view pair came first.
        /// Example: "view=dict&amp;action=sync" shows the dict page and then syncs or flags
        /// PendingSync.
        /// </summary>
        private void HandleDeepLink(string msg) {
            string view = "overview";
            bool sync = false;
            foreach (var kv in msg.Split('&')) {
                int eq = kv.IndexOf('=');
                if (eq <= 0) continue;
                var k = kv.Substring(0, eq);
                var v = kv.Substring(eq + 1);
                if (k == "view" && v.Length > 0) view = v;
                if (k == "action" && v == "sync") sync = true;
                if (k == "action" && v == "exit") { ExitApp(); return; }
            }
            ShowAndActivate(view);
            // A sync is honoured only with the dict view. Before the dictionary list has loaded it
            // is only flagged, and LoadDicts runs it once loading is done.
            if (sync && view == "dict") { if (DictLoaded) SyncUserDataAction(); else PendingSync = true; }
        }

        private void ShowAndActivate(string view) {
            Win.Show();
            if (Win.WindowState == WindowState.Minimized) Win.WindowState = WindowState.Normal;
            Win.Activate();
            ActivateView(view);
        }

        /// <summary>
        /// exiting must be set before Shutdown, otherwise the Closing handler would cancel the
        /// close and just hide the window.
        /// </summary>
        private void ExitApp() {
            exiting = true;
            tray.Dispose();
            // Errors from ReleaseMutex are ignored so that shutdown still goes ahead.
            try { mutex.ReleaseMutex(); } catch { }
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Each row holds an id, a display name and a group label.
        /// </summary>
        private static readonly string[][] Schemas = new string[][] {
            new string[] { "luna_pinyin", "朙月拼音", "拼音" },
            new string[] { "luna_pinyin_simp", "朙月拼音·简化字", "拼音" },
            new string[] { "double_pinyin", "自然码双拼", "双拼" },
            new string[] { "double_pinyin_flypy", "小鹤双拼", "双拼" },
            new string[] { "double_pinyin_mspy", "微软双拼", "双拼" },
            new string[] { "bopomofo", "注音", "注音" },
            new string[] { "scj6", "速成", "速成" },
            new string[] { "cangjie6", "仓颉六代", "仓颉" },
            new string[] { "emoji", "Emoji", "Emoji" },
        };
        /// <summary>
        /// Each row holds a scheme id and its display name.
        /// </summary>
        private static readonly string[][] SchemeNames = new string[][] {
            new string[] { "general", "通用" },
            new string[] { "simplified_chinese", "简体" },
            new string[] { "traditional_chinese", "繁体" },
        };

        // ═══════════════════════════════════ 启动流程 ═══════════════════════════════════

        // ─────────────────── 自动升级 ───────────────────
        private void HandleAutoUpdateInfo(Dictionary<string, object> info) {
            // If an update exists, its version equals Prefs' skipped_version and it is not forced,
            // only the badge is shown. Example: skipped "1.2.0" and offered "1.2.0" with
            // forceUpdate false gives badge only; with forceUpdate true it goes on to the card.
            // Prefs must contain "skipped_version", or the indexer throws.
            UpdateInfo = info;
            bool has = Convert.ToBoolean(info["hasUpdate"]);
            string skipped = Convert.ToString(Prefs["skipped_version"]);
            if (has && skipped == Convert.ToString(info["version"]) && !Convert.ToBoolean(info["forceUpdate"])) {
                ShowUpdateBadge(false);
            } else {
                RenderUpdateCard();
                // A silent update starts installing without a prompt. A normal one only gets a
                // toast naming the version.
                if (has && Convert.ToBoolean(info["silentUpdate"])) StartInstall();
                else if (has) Toast("发现新版本 " + Convert.ToString(info["version"]));
            }
        }

        /// <summary>应用设置中的主题偏好到全局 + 底栏徽章。</summary>
        private void ApplyThemeFromSettings() {
            // A null Settings or a missing "theme" key counts as "system".
            string p = Settings != null && Settings.ContainsKey("theme") ? Convert.ToString(Settings["theme"]) : "system";
            // Dark applies only for "dark", or for "system" when the OS is dark. "light" and any
            // unknown value give the light theme.
            bool dark = (p == "dark") || (p == "system" && Theme.SystemDark());
            Theme.Apply(dark);
            if (ThemeLabel != null) {
                ThemeLabel.Text = p == "system" ? "跟随系统" : (p == "dark" ? "深色" : "浅色");
                ThemeIconLight.Visibility = dark ? Visibility.Collapsed : Visibility.Visible;
                ThemeIconDark.Visibility = dark ? Visibility.Visible : Visibility.Collapsed;
            }
            // 三段式选择器：系统 / 亮色 / 暗色
            if (ThemeSeg != null)
                foreach (var o in ThemeSeg.Children) {
                    var sel = o as Button; if (sel == null) continue;
                    // Each segment button's Tag holds the preference it stands for. Non-button
                    // children are skipped.
                    var on = Convert.ToString(sel.Tag) == p;
                    sel.Background = on ? Theme.Br("Accent") : (Brush)Brushes.Transparent;
                    sel.Foreground = on ? (Brush)Brushes.White : Theme.Br("Muted");
                    sel.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
                }
        }

        /// <summary>
        /// Cycles system → light → dark → system. An unknown value gives index -1, and (-1 + 1) % 3
        /// = 0 gives "system". Example: "dark" is index 2, and (2 + 1) % 3 = 0 wraps back to
        /// "system".
        /// </summary>
        private void CycleTheme() {
            string[] cycle = { "system", "light", "dark" };
            string cur = Convert.ToString(Settings["theme"]);
            int idx = Array.IndexOf(cycle, cur);
            Settings["theme"] = cycle[(idx + 1) % cycle.Length];
            ApplyThemeFromSettings();
            PersistThemeOnly();
        }

        private void SetThemePref(string pref) {
            Settings["theme"] = pref;
            ApplyThemeFromSettings();
            PersistThemeOnly();
        }

        /// <summary>
        /// The save runs on the thread pool, and the await resumes on the UI thread so that Toast
        /// can touch controls. The live Settings dictionary is passed, not a copy.
        /// </summary>
        private async void PersistThemeOnly() {
            try { await Task.Run(() => Backend.SaveInputSettings(Settings, false)); Toast("外观已更新"); }
            catch (Exception ex) { Toast("保存失败：" + ex.Message, "err"); }
        }
    }
}
