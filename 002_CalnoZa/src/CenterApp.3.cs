 /*
  * Builds the "update" and "about" settings views, runs the file pickers for dictionary export and
  * import, and drives the update install. BuildUpdate creates the controls kept in shared fields
  * (UpdateCard, ProgressFill, BtnInstall and others). RenderUpdateCard fills them from the
  * UpdateInfo dictionary, and UpdateProgress changes them as the download reports back.
  * StartInstall sets Updating, may ask for confirmation, then calls BeginUpdateDownload on a
  * worker thread. Backend callbacks are queued onto the window dispatcher, so UpdateProgress
  * touches controls on the UI thread. FmtSize, FmtTime and HtmlToText are static formatting
  * helpers.
  */
 using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using WpfBtn = System.Windows.Controls.Button;
using WpfCb = System.Windows.Controls.CheckBox;
using WpfSlider = System.Windows.Controls.Slider;

namespace CalnoZa
{
    internal partial class CenterApp
    {
        /// <summary>
        /// Lookup tables keyed by string, created once with the object; readonly fixes only the
        /// references, so their contents can still change.
        /// </summary>
        readonly Dictionary<string, WpfBtn> NavBtns = new Dictionary<string, WpfBtn>();
        readonly Dictionary<string, Rectangle> NavBars = new Dictionary<string, Rectangle>();
        readonly Dictionary<string, ScrollViewer> ViewHosts = new Dictionary<string, ScrollViewer>();
        /// <summary>
        /// Both the current and the initial view name start as "overview".
        /// </summary>
        string currentView = "overview";
        string initialView = "overview";

        /// <summary>
        /// Pixel width that UpdateProgress scales percentages against; it holds 600 until the
        /// track's SizeChanged handler reports the real width. At 600, 50% gives a 300-pixel fill.
        /// </summary>
        double progressTrackWidth = 600;

        // ---------------- 备份（词典 + 表情 + UI） ----------------

        void OpenDataDirAction()
        {
            // An exception from opening the user data directory becomes a toast instead of
            // escaping the UI handler.
            try { Backend.OpenUserDir(); } catch (Exception e) { Toast(e.Message); }
        }

        // ---------------- 词典 ----------------

        void DictExportAction(string name)
        {
            // The suggested file name is the dictionary name plus ".userdb.txt", so "main" gives
            // "main.userdb.txt"; the first filter shows only .txt files.
            var dlg = new SaveFileDialog { Title = "导出用户词典", FileName = name + ".userdb.txt", Filter = "词典文本 (*.txt)|*.txt|所有文件 (*.*)|*.*" };
            bool? ok = dlg.ShowDialog(Win);
            // ShowDialog returns a nullable bool; false and null both stop here, so
            // DictExportClick only runs with a chosen path.
            if (ok != true) return;
            string dest = dlg.FileName;
            DictExportClick(name, dest);
        }

        void PickImportFile()
        {
            string target = ComboValue(ImportTarget);
            // An empty combo selection stops here, before any dialog opens, so DictImportClick
            // always gets a non-empty target.
            if (target.Length == 0) { Toast("请先选择目标词典"); return; }
            var dlg = new OpenFileDialog
            {
                Title = "选择词条文本文件",
                Filter = "词条文本 (*.txt;*.yaml)|*.txt;*.yaml|所有文件 (*.*)|*.*"
            };
            bool? ok = dlg.ShowDialog(Win);
            if (ok != true) return;
            string src = dlg.FileName;
            DictImportClick(target, src);
        }

        // ---------------- 更新 ----------------

        void BuildUpdate()
        {
            // MkView hands back the view's panel through the out parameter; every widget below is
            // appended to it in display order.
            StackPanel v; MkView("update", out v);

            v.Children.Add(ViewHead("更新", "由 JalroTor 产品矩阵分发，下载后自动校验并静默安装"));

            // The version text is read from the backend once, when the view is built; after an
            // install it stays old until the input method restarts.
            CurVersion = T(Backend.ImeVersion(), 12, "Muted", FontWeights.SemiBold);
            var curBadge = new Border
            {
                Background = Theme.Br("Surface2"), BorderBrush = Theme.Br("Border"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, Child = CurVersion
            };
            var curRow = new StackPanel { Orientation = Orientation.Horizontal };
            curRow.Children.Add(T("当前版本", 15, "Text", FontWeights.SemiBold));
            curRow.Children.Add(curBadge);

            BtnCheckUpdate = MkBtn("检查更新", "Btn", async delegate { await DoCheck(false); });
            // Both children share the grid's single cell: the label row sits on the left and the
            // right-aligned button overlays the same row on the right.
            var head2 = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            head2.Children.Add(curRow);
            BtnCheckUpdate.HorizontalAlignment = HorizontalAlignment.Right;
            head2.Children.Add(BtnCheckUpdate);

            // Convert.ToBoolean turns a null preference value into false, so the toggle starts
            // unchecked in that case.
            SetAutoCheck = Toggle("启动时自动检查（24 小时内不重复）", Convert.ToBoolean(Prefs["auto_check"]));
            SetAutoCheck.Checked += delegate { SaveAutoCheck(true); };
            SetAutoCheck.Unchecked += delegate { SaveAutoCheck(false); };
            SetAutoCheck.Margin = new Thickness(0, 6, 0, 14);

            // Errors and success messages get separate slots; StartInstall clears both before a
            // new run.
            UpdateError = Msg("err"); UpdateOk = Msg("ok");

            v.Children.Add(Card(null, null, head2, SetAutoCheck, UpdateError, UpdateOk));

            NewVersion = T("", 12, "Accent", FontWeights.SemiBold);
            var nvBadge = new Border
            {
                Background = Theme.Br("AccentSoft"), BorderBrush = Theme.Br("Accent"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, Child = NewVersion
            };
            var nvRow = new StackPanel { Orientation = Orientation.Horizontal };
            nvRow.Children.Add(T("发现新版本", 15, "Text", FontWeights.SemiBold));
            nvRow.Children.Add(nvBadge);

            // Hidden until RenderUpdateCard finds forceUpdate set in the update info.
            ForceBadge = new Border
            {
                Background = Theme.Br("ErrSoft"), CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10, 3, 10, 3), VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            ForceBadge.Child = T("强制更新", 11, "Err", FontWeights.Bold);
            var champHead = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            champHead.Children.Add(nvRow);
            ForceBadge.HorizontalAlignment = HorizontalAlignment.Right;
            champHead.Children.Add(ForceBadge);

            ReleaseNotes = T("", 13, "Text", FontWeights.Normal);
            ReleaseNotes.LineHeight = 22;
            ReleaseNotes.Margin = new Thickness(0, 0, 0, 12);
            UpdateMeta = T("", 12, "Muted", FontWeights.Normal);
            UpdateMeta.Margin = new Thickness(0, 0, 0, 14);

            // The progress block stays collapsed until StartInstall shows it for a download.
            ProgressWrap = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 14) };
            var track = new Border
            {
                Height = 8, CornerRadius = new CornerRadius(4), Background = Theme.Br("Surface2"),
                BorderBrush = Theme.Br("Border"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 6)
            };
            // The fill is 6 high inside an 8-high track with a 1-pixel border, so it sits within
            // the frame; it is left-aligned and grows by pixel width from 0.
            ProgressFill = new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = Theme.Br("Accent"), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            track.Child = ProgressFill;
            // Keeps progressTrackWidth equal to the track's rendered width, so resizing the window
            // rescales later progress updates.
            track.SizeChanged += delegate { progressTrackWidth = track.ActualWidth; };
            ProgressText = T("", 12, "Muted", FontWeights.Normal);
            ProgressWrap.Children.Add(track);
            ProgressWrap.Children.Add(ProgressText);

            BtnInstall = MkBtn("立即更新", "BtnPrimary", delegate { StartInstall(); });
            BtnSkip = MkBtn("跳过此版本", "BtnGhost", async delegate { await SkipVersion(); });
            var champRow = Row(BtnInstall, BtnSkip);
            champRow.Margin = new Thickness(0, 0, 0, 10);

            UpdateCard = Card(null, null, champHead, ReleaseNotes, UpdateMeta, ProgressWrap, champRow,
                T("安装需要管理员授权；升级过程自动保留用户词库与配置，输入法会短暂重启。", 12, "Muted", FontWeights.Normal));
            // Both result cards start collapsed; RenderUpdateCard shows at most one of them, and
            // neither while no update info exists.
            UpdateCard.Visibility = Visibility.Collapsed;
            v.Children.Add(UpdateCard);

            UptodateCard = Card(null, null, T("✓ 已是最新版本", 14, "Ok", FontWeights.SemiBold));
            UptodateCard.Visibility = Visibility.Collapsed;
            v.Children.Add(UptodateCard);
        }

        /// <summary>
        /// Stores the choice in Prefs at once, then sends it to the backend together with the
        /// skipped version read on the UI thread. The backend call runs on the thread pool and its
        /// exceptions are discarded, so a failed save leaves only the in-memory value changed.
        /// </summary>
        void SaveAutoCheck(bool on)
        {
            Prefs["auto_check"] = on;
            string skipped = Convert.ToString(Prefs["skipped_version"]);
            Task.Run(delegate
            {
                try { Backend.SetUpdatePrefs(on, skipped); } catch { }
            });
        }

        /// <summary>
        /// Has three outcomes: null info hides both cards; hasUpdate false shows the up-to-date
        /// card; hasUpdate true fills and shows the update card. ShowUpdateBadge follows hasUpdate
        /// in every case.
        /// </summary>
        void RenderUpdateCard()
        {
            Dictionary<string, object> info = UpdateInfo;
            bool has = info != null && Convert.ToBoolean(info["hasUpdate"]);
            UpdateCard.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            UptodateCard.Visibility = (info != null && !has) ? Visibility.Visible : Visibility.Collapsed;
            ShowUpdateBadge(has);
            if (!has) return;
            NewVersion.Text = Convert.ToString(info["version"]);
            ForceBadge.Visibility = Convert.ToBoolean(info["forceUpdate"]) ? Visibility.Visible : Visibility.Collapsed;
            ReleaseNotes.Text = HtmlToText(Convert.ToString(info["releaseNotes"]));
            // releaseDate is Unix time in milliseconds, unlike FmtTime's seconds; zero or a
            // negative value shows a dash instead of a year/month/day date without zero padding.
            long rd = Convert.ToInt64(info["releaseDate"]);
            string date = rd > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(rd).ToLocalTime().ToString("yyyy/M/d") : "—";
            UpdateMeta.Text = FmtSize(Convert.ToInt64(info["fileSize"]))
                + " · 发布于 " + date
                + (Convert.ToBoolean(info["silentUpdate"]) ? " · 静默更新" : "");
            // A forced update hides the skip button, leaving install as the only action.
            BtnSkip.Visibility = Convert.ToBoolean(info["forceUpdate"]) ? Visibility.Collapsed : Visibility.Visible;
            // Rendering during a running update keeps the install button disabled.
            BtnInstall.IsEnabled = !Updating;
        }

        async void StartInstall()
        {
            if (Updating || UpdateInfo == null) return;
            // Updating is set before the confirm dialog and the download, so a second click returns
            // early in the guard above. A declined dialog and the done and error phases clear it.
            Updating = true;
            SetMsg(UpdateError, null);
            // The input method counts as running while a CalnoZaServer process exists; otherwise
            // the install goes ahead without asking.
            bool running = System.Diagnostics.Process.GetProcessesByName("CalnoZaServer").Length > 0;
            if (running)
            {
                if (!await ConfirmAsync("中文输入法正在运行", "安装新版本需要保证输入法处于空闲状态。\n\n是否尝试结束 ime.exe 进程？\n建议先退出输入法（托盘图标 ⌘ → 退出输入法）。", "继续安装"))
                { Updating = false; return; }
            }
            // Both buttons are disabled only after the user confirms, so a declined dialog leaves
            // them usable.
            BtnInstall.IsEnabled = false; BtnSkip.IsEnabled = false;
            SetMsg(UpdateOk, null);
            // The fill is reset to zero so a previous run's bar does not show before the first
            // progress report.
            ProgressWrap.Visibility = Visibility.Visible; ProgressFill.Width = 0;
            ProgressText.Text = "准备下载…";
            // StartUpdate checks with the service before its download thread starts; that check
            // stays off the UI thread and its failure ends like a failed download.
            try { await Task.Run(() => BeginUpdateDownload()); }
            catch (Exception ex) { UpdateProgress("error", 0, 0, ex.Message); }
        }

        /// <summary>
        /// Runs off the UI thread. Each progress callback is queued with BeginInvoke, which does
        /// not block the download thread while the UI draws.
        /// </summary>
        void BeginUpdateDownload()
        {
            Backend.StartUpdate(delegate (string phase, long downloaded, long total, string message)
            {
                Win.Dispatcher.BeginInvoke(new Action(delegate { UpdateProgress(phase, downloaded, total, message); }));
            });
        }

        void UpdateProgress(string phase, long downloaded, long total, string message)
        {
            if (phase == "download")
            {
                // Integer percentage capped at 100; an unknown total of 0 gives 0. For 3145728 of
                // 10485760 bytes: 314572800 / 10485760 = 30, so a 600-pixel track gets a 180-pixel
                // fill and the text reads "3.0 MB / 10.0 MB" with 30%.
                int pct = total > 0 ? (int)Math.Min(100, downloaded * 100 / total) : 0;
                ProgressFill.Width = Math.Max(0, progressTrackWidth * pct / 100);
                ProgressText.Text = "下载中 " + FmtSize(downloaded) + " / " + FmtSize(total)
                    + "（" + pct + "%）";
            }
            else if (phase == "done")
            {
                // Clearing Updating and re-enabling the buttons lets the user start again; the
                // card and the nav badge are hidden because this version is now installed.
                Updating = false;
                ProgressFill.Width = progressTrackWidth;
                ProgressText.Text = message;
                BtnInstall.IsEnabled = true; BtnSkip.IsEnabled = true;
                SetMsg(UpdateOk, message + "（版本号将在输入法重启后更新）");
                UpdateCard.Visibility = Visibility.Collapsed; ShowUpdateBadge(false);
                Toast("更新完成");
            }
            else if (phase == "error")
            {
                // On error the card stays visible and the buttons come back, so the user can retry
                // or skip; the fill keeps its last width.
                Updating = false;
                BtnInstall.IsEnabled = true; BtnSkip.IsEnabled = true;
                ProgressText.Text = "更新失败";
                SetMsg(UpdateError, message);
            }
        }

        /// <summary>
        /// The steps run in a fixed order: script and style blocks go first with their content (\1
        /// matches the same closing tag), line-break tags become newlines, list items become bullet
        /// lines, and closing block tags end lines before all other tags are stripped. For example,
        /// "&lt;ul&gt;&lt;li&gt;A&lt;/li&gt;&lt;li&gt;B&lt;/li&gt;&lt;/ul&gt;" becomes "\n• A\n\n•
        /// B\n\n", which trims to "• A", a blank line, then "• B".
        /// </summary>
        static string HtmlToText(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";
            string t = Regex.Replace(html, "<(script|style)[\\s\\S]*?</\\1>", "", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "<li[^>]*>", "\n• ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "</(p|h3|h4|ul|ol|li|div)>", "\n", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "<[^>]+>", "");
            // Entities are decoded after the tags are stripped, so an encoded "&lt;b&gt;" comes
            // out as literal text instead of being removed as a tag. "&amp;" is replaced before
            // "&lt;", so "&amp;lt;" ends up as "<".
            t = t.Replace("&nbsp;", " ").Replace("&amp;", "&").Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&#39;", "'");
            // Spaces and tabs left before a newline are dropped; runs of three or more newlines
            // then shrink to one blank line.
            t = Regex.Replace(t, "[ \\t]+\\n", "\n");
            t = Regex.Replace(t, "\\n{3,}", "\n\n");
            return t.Trim();
        }

        // ---------------- 关于 ----------------

        void BuildAbout()
        {
            // Builds the about view in three cards: identity with version, privacy items, and link
            // buttons with a license note.
            StackPanel v; MkView("about", out v);
            v.Children.Add(ViewHead("关于", "Uni 输入法 · dorlelix"));

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var mark = BrandMark(56);
            mark.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(mark);
            var meta = new StackPanel { Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            nameRow.Children.Add(T("CalnoZa", 18, "Text", FontWeights.Bold));
            var verBadge = new Border
            {
                Background = Theme.Br("Surface2"), BorderBrush = Theme.Br("Border"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, Child = T(Backend.ImeVersion(), 12, "Muted", FontWeights.SemiBold)
            };
            nameRow.Children.Add(verBadge);
            meta.Children.Add(nameRow);
            var slogan = T("永久免费，无广告；输入内容只属于你，不上传、不留存。", 13, "Muted", FontWeights.Normal);
            slogan.Margin = new Thickness(0, 6, 0, 0);
            meta.Children.Add(slogan);
            row.Children.Add(meta);

            v.Children.Add(Card(null, null, row));

            var promise = new StackPanel();
            // Each pair is a title and a description, drawn as a green check mark, a semibold
            // title, then a dash and the description in one wrapping TextBlock.
            string[][] items = {
                new[] { "输入核心零联网", "输入法本体不发起任何网络请求；仅本设置中心联网。" },
                new[] { "不上传输入内容", "使用统计只含按键数、上屏数等元数据（红线 D33）。" },
                new[] { "密码箱不绕过", "密码输入框中自动禁用输入法（红线 D22）。" },
                new[] { "凭据本地加密", "令牌与记住的密码经 Windows DPAPI 加密存储。" },
                new[] { "更新包双哈希校验", "SHA-256 + MD5 全部通过才执行安装。" }
            };
            foreach (string[] it in items)
            {
                var tb = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), LineHeight = 21 };
                tb.Inlines.Add(new Run("✓ ") { Foreground = Theme.Br("Ok"), FontWeight = FontWeights.Bold });
                tb.Inlines.Add(new Run(it[0]) { FontWeight = FontWeights.SemiBold, Foreground = Theme.Br("Text") });
                tb.Inlines.Add(new Run(" — " + it[1]) { Foreground = Theme.Br("Text") });
                promise.Children.Add(tb);
            }
            v.Children.Add(Card("隐私与安全承诺", null, promise));

            // 链接按钮
            var links = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            string[][] link = {
                new[] { "官方网站", "https://www.imehub.example/" },
                new[] { "账户中心", "https://imehub.example/account" },
                new[] { "注册账号", "https://imehub.example/register" },
                new[] { "忘记密码", "https://imehub.example/forgot-password" }
            };
            // Only buttons after the first get an 18-pixel left margin, so the row starts flush
            // with the card.
            bool first = true;
            foreach (string[] l in link)
            {
                // The address is copied into a local inside the loop, so each button's delegate
                // captures its own link.
                string url = l[1];
                var b = MkBtn(l[0], "BtnLink", delegate { OpenLink(url); });
                if (!first) b.Margin = new Thickness(18, 0, 0, 0);
                first = false;
                links.Children.Add(b);
            }
            v.Children.Add(Card("链接", null, links,
                T("本软件含遵循 BSD / GPL-3.0 许可的开源组件 · 许可证全文见安装目录 data/LICENSES.md", 12, "Muted", FontWeights.Normal)));
        }

        // ---------------- 工具 ----------------

        public static string FmtSize(long n)
        {
            // Zero or negative sizes give an unknown-size text. MB keeps one decimal and KB rounds
            // to whole numbers: 1536 gives "2 KB", 2621440 gives "2.5 MB" and 512 gives "512 B".
            // The decimal separator follows the current culture.
            if (n <= 0) return "未知大小";
            if (n >= 1048576) return (n / (1048576.0)).ToString("0.0") + " MB";
            if (n >= 1024) return (n / 1024.0).ToString("0") + " KB";
            return n + " B";
        }

        /// <summary>
        /// Takes Unix seconds; zero or a negative value shows a dash, and other values are shown in
        /// local time.
        /// </summary>
        public static string FmtTime(long ts)
        {
            if (ts <= 0) return "—";
            return DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime().DateTime.ToString("yyyy-MM-dd HH:mm");
        }
    }
}
