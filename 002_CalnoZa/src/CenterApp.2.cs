/*
 * Builds the WPF views of the management window in code, from vector icons and small control
 * builders up to the overview page. The builders (cards, labelled fields, message bars, toggles,
 * combos, rows) only create and style controls from Theme brushes and styles. MkView registers
 * each page's ScrollViewer in ViewHosts and adds it, collapsed, to contentRef, so contentRef must
 * exist before BuildViews runs. BuildOverview stores the controls it creates in fields.
 * RenderStatus later reads the Status dictionary into those fields and switches between the login
 * card and the status panel, so it must run only after BuildViews.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace CalnoZa
{
    internal partial class CenterApp
    {
        // ========================================================= icons =========================================================
        // Path icon drawn either filled (solid) or stroked (thin).
        private static Path IconPath(string data, bool fill)
        {
            // Stretch.Uniform scales the path data into the 18x18 box and keeps its aspect ratio,
            // so the coordinates in the data only need to share one unit.
            Path p = new Path
            {
                Data = Geometry.Parse(data),
                Stretch = Stretch.Uniform,
                Width = 18,
                Height = 18,
            };
            // Exactly one of Fill or Stroke is set here, because BindIconBrush checks which one is
            // non-null to decide which property to bind.
            if (fill) p.Fill = Theme.Br("Muted");
            else
            {
                // Round caps and joins soften the ends of the thin 1.6 strokes in line icons.
                p.Stroke = Theme.Br("Muted");
                p.StrokeThickness = 1.6;
                p.StrokeStartLineCap = PenLineCap.Round;
                p.StrokeEndLineCap = PenLineCap.Round;
                p.StrokeLineJoin = PenLineJoin.Round;
            }
            return p;
        }

        // Bind icon Fill/Stroke to the owning Button's Foreground so icons follow
        // the button's state.
        private static void BindIconBrush(FrameworkElement icon, Button owner)
        {
            // The source is the nearest ancestor Button, found through the element tree, so the
            // icon follows that Button's Foreground as its state changes. SetBinding replaces the
            // Muted brush set when the icon was built.
            var bind = new System.Windows.Data.Binding("Foreground")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(
                    System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1),
            };
            var p = icon as Path;
            if (p != null)
            {
                // A filled Path gets Fill bound and any other Path gets Stroke bound. So MoonIcon
                // binds Fill, while IconPath(..., false) and RestoreIcon bind Stroke.
                p.SetBinding(p.Fill != null ? Shape.FillProperty : Shape.StrokeProperty, bind);
                return;
            }
            var grid = icon as Grid;
            if (grid != null)
            {
                foreach (UIElement child in grid.Children)
                {
                    var cp = child as Path;
                    // This test is the reverse of the one above: Stroke is bound whenever it is
                    // set. In IconAbout the stroked ring binds Stroke and the dot Ellipse binds
                    // Fill, and other child types are left alone.
                    if (cp != null) cp.SetBinding(cp.Stroke != null ? Shape.StrokeProperty : Shape.FillProperty, bind);
                    var el = child as Ellipse;
                    if (el != null) el.SetBinding(Shape.FillProperty, bind);
                }
            }
        }

        // 总览: grid icon (filled).
        private static FrameworkElement IconOverview()
        {
            return IconPath("M3 3h6v8H3zM11 3h6v5h-6zM11 10h6v7h-6zM3 13h6v4H3z", true);
        }
        // 输入法: keyboard (line icon).
        private static FrameworkElement IconInput()
        {
            return IconPath(
                "M2 5 H18 V15 H2 Z M5 8 H7 M9 8 H11 M13 8 H15 M5 11.5 H15", false);
        }
        // 词典管理: book.
        private static FrameworkElement IconDict()
        {
            return IconPath(
                "M4 3.5 H14 L16 5.5 V16.5 H6.5 L4 14 Z M4 14 L6.5 11.5 H16 M8 6.5 H13 M8 9 H11.5", false);
        }
        // 版本更新: download-to-tray.
        private static FrameworkElement IconUpdate()
        {
            return IconPath("M10 3 V12 M10 12 L13.5 8.5 M10 12 L6.5 8.5 M4 14 V17 H16 V14", false);
        }
        // 关于: info circle.
        private static FrameworkElement IconAbout()
        {
            // The Grid has the icon size, so the stretched ring fills it and the dot is placed
            // against the same 18x18 frame.
            Grid g = new Grid { Width = 18, Height = 18 };
            // The ring is stroked, so BindIconBrush binds its Stroke.
            Path ring = IconPath("M2.5 10 A7.5 7.5 0 1 0 17.5 10 A7.5 7.5 0 1 0 2.5 10 Z M10 9 V14", false);
            g.Children.Add(ring);
            // dot for the "i" head (drawn separately as a tiny filled ellipse)
            Ellipse dot = new Ellipse
            {
                Width = 2.2, Height = 2.2, Fill = Theme.Br("Muted"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 5.3, 0, 0),
            };
            // The dot sits centred 5.3 units from the top of the grid. As an Ellipse, it has its
            // Fill bound by BindIconBrush.
            g.Children.Add(dot);
            return g;
        }

        // Sun icon for the theme toggle.
        private static FrameworkElement SunIcon()
        {
            return IconPath(
                "M10 6 A4 4 0 1 0 10 14 A4 4 0 1 0 10 6 Z M10 1.5 V3.5 M10 16.5 V18.5 M1.5 10 H3.5 M16.5 10 H18.5 M4 4 L5.4 5.4 M14.6 14.6 L16 16 M16 4 L14.6 5.4 M5.4 14.6 L4 16",
                false);
        }

        // Moon icon for the theme toggle.
        private static FrameworkElement MoonIcon()
        {
            // The moon is filled and set to 15x15, a little smaller than the 18x18 icons. Because
            // Fill is set, BindIconBrush would bind Fill.
            Path p = new Path
            {
                Data = Geometry.Parse("M16 12.5 A7 7 0 0 1 7.5 4 A7 7 0 1 0 16 12.5 Z"),
                Fill = Theme.Br("Muted"),
                Width = 15, Height = 15, Stretch = Stretch.Uniform,
            };
            return p;
        }

        // Restore / undo icon (counter-clockwise arc with arrowhead) for
        // "恢复默认". Drawn in Accent colour so it reads as a reset action.
        private static FrameworkElement RestoreIcon()
        {
            // Unlike the Muted icons, this one is stroked in Accent at 26x26 and does not go
            // through IconPath.
            Path p = new Path
            {
                Data = Geometry.Parse(
                    "M3 12 A9 9 0 1 0 6 5.3 M3 4 V9 H8 M12 8 V12 L15 14"),
                Stroke = Theme.Br("Accent"),
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 26, Height = 26, Stretch = Stretch.Uniform,
            };
            return p;
        }

        // Schema display label by id (falls back to the raw id).
        private static string SchemaName(string id)
        {
            // Each Schemas entry holds the id at index 0 and the label at index 1. The first match
            // wins, and an unknown id comes back as it is, so "x" gives "x".
            foreach (string[] s in Schemas) if (s[0] == id) return s[1];
            return id;
        }

        // ========================================================= building helpers =========================================================
        public static Button MkBtn(string text, string styleKey, RoutedEventHandler click)
        {
            Button b = new Button { Content = text, Style = (Style)Theme.Res[styleKey] };
            // A null click leaves the button with no Click handler.
            if (click != null) b.Click += click;
            return b;
        }

        private static TextBlock T(string text, double size, string brushKey, FontWeight weight)
        {
            // Every text built through T wraps, so long labels grow downward instead of clipping.
            return new TextBlock
            {
                Text = text,
                FontSize = size,
                Foreground = Theme.Br(brushKey),
                FontWeight = weight,
                TextWrapping = TextWrapping.Wrap,
            };
        }

        // A section card (title / hint / body).
        private static Border Card(string title, string hint, params UIElement[] children)
        {
            StackPanel body = new StackPanel();
            // With a null title no header is built at all, and the hint is dropped too. StatCard
            // uses Card(null, null, ...) for this reason.
            if (title != null)
            {
                // Title and hint share one grid cell: the title sits on the left and the hint is
                // right-aligned on the same line.
                Grid head = new Grid { Margin = new Thickness(0, 0, 0, 14) };
                head.Children.Add(T(title, 15, "Text", FontWeights.SemiBold));
                if (hint != null)
                {
                    TextBlock h = T(hint, 12, "Muted", FontWeights.Normal);
                    h.HorizontalAlignment = HorizontalAlignment.Right;
                    h.VerticalAlignment = VerticalAlignment.Center;
                    head.Children.Add(h);
                }
                body.Children.Add(head);
            }
            foreach (UIElement c in children) body.Children.Add(c);
            // The 16 bottom margin spaces stacked cards apart. StatCard resets it to 0 because its
            // grid supplies the gaps.
            Border b = new Border
            {
                Background = Theme.Br("Surface"),
                BorderBrush = Theme.Br("Border"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(20),
                Margin = new Thickness(0, 0, 0, 16),
                Child = body,
                Effect = new DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString("#2f2924"),
                    BlurRadius = 16,
                    ShadowDepth = 4,
                    Opacity = 0.05,
                },
            };
            return b;
        }

        // Labelled field wrapper (label + control in a StackPanel).
        private static StackPanel Field(string label, FrameworkElement control)
        {
            StackPanel sp = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            sp.Children.Add(T(label, 13, "Muted", FontWeights.Normal));
            // Setting the margin here overwrites any margin the control already had.
            control.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 6, 0, 0));
            sp.Children.Add(control);
            return sp;
        }

        // Inline message bar ("ok" | "err" | "notice"), hidden until text is set.
        private static Border Msg(string kind)
        {
            TextBlock t = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
            Border b = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 12),
                Visibility = Visibility.Collapsed,
                Child = t,
            };
            // Any kind other than "err" or "ok" gets the notice style, and only that style also
            // draws a border.
            if (kind == "err") { b.Background = Theme.Br("ErrSoft"); t.Foreground = Theme.Br("Err"); }
            else if (kind == "ok") { b.Background = Theme.Br("OkSoft"); t.Foreground = Theme.Br("Ok"); }
            else
            {
                b.Background = Theme.Br("AccentSoft");
                t.Foreground = Theme.Br("Accent");
                b.BorderBrush = Theme.Br("Border");
                b.BorderThickness = new Thickness(1);
            }
            return b;
        }

        public static void SetMsg(Border b, string text)
        {
            // A null bar is ignored, so callers can pass bars that were never built.
            if (b == null) return;
            ((TextBlock)b.Child).Text = text ?? "";
            // Null or empty text collapses the bar, so SetMsg(bar, null) is the way to hide a
            // message.
            b.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        // CheckBox styled as a toggle switch (label beside it).
        private static CheckBox Toggle(string label, bool on)
        {
            return new CheckBox
            {
                Content = label,
                IsChecked = on,
                Style = (Style)Theme.Res["Toggle"],
            };
        }

        // Combo box with themed item rendering.
        private static ComboBox MkCombo()
        {
            ComboBox c = new ComboBox { Style = (Style)Theme.Res["Combo"] };
            c.ItemContainerStyle = (Style)Theme.Res["ComboItem"];
            return c;
        }

        // Fill a combo with {key => label} items, selecting the current key.
        private static void FillSelect(ComboBox sel, IEnumerable<KeyValuePair<string, string>> options, string current)
        {
            // Existing items are cleared first, so refilling never duplicates entries. If no key
            // equals current, nothing is selected.
            sel.Items.Clear();
            foreach (KeyValuePair<string, string> o in options)
            {
                ComboBoxItem item = new ComboBoxItem { Content = o.Value, Tag = o.Key };
                if (o.Key == current) item.IsSelected = true;
                sel.Items.Add(item);
            }
        }

        private static string ComboValue(ComboBox c)
        {
            ComboBoxItem item = c.SelectedItem as ComboBoxItem;
            // The key is kept in Tag by FillSelect. With no selection the result is "", not null.
            return item != null ? Convert.ToString(item.Tag) : "";
        }

        // Two columns of widgets side-by-side.
        private static Grid TwoCol(UIElement left, UIElement right)
        {
            Grid g = new Grid();
            // The two outer columns share the width equally, with a fixed 18px gutter between them
            // in column 1.
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(left, 0);
            Grid.SetColumn(right, 2);
            g.Children.Add(left);
            g.Children.Add(right);
            return g;
        }

        // Horizontal row helper.
        private static StackPanel Row(params UIElement[] items)
        {
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (UIElement it in items)
            {
                FrameworkElement fe = it as FrameworkElement;
                // Each item after the first has its margin replaced by a 10px left gap. The first
                // item keeps its own margin.
                if (fe != null && sp.Children.Count > 0) fe.Margin = new Thickness(10, 0, 0, 0);
                sp.Children.Add(it);
            }
            return sp;
        }

        // Wraps a view body in a centered, initially hidden ScrollViewer added to the content area.
        private ScrollViewer MkView(string key, out StackPanel body)
        {
            // Content is capped at 760 wide and centred, so wide windows leave empty side space.
            body = new StackPanel { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Center };
            ScrollViewer sv = new ScrollViewer
            {
                Style = (Style)Theme.Res["UniScroll"],
                Padding = new Thickness(32, 28, 32, 40),
                Visibility = Visibility.Collapsed,
                Content = body,
            };
            // Assigning by indexer replaces any earlier entry under the same key.
            ViewHosts[key] = sv;
            // Views are added collapsed; a page shows only when its ScrollViewer's Visibility is
            // set, looked up through ViewHosts.
            contentRef.Children.Add(sv);
            return sv;
        }
        private static StackPanel ViewHead(string title, string sub)
        {
            StackPanel h = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
            h.Children.Add(T(title, 22, "Text", FontWeights.Bold));
            TextBlock s = T(sub, 13, "Muted", FontWeights.Normal);
            s.Margin = new Thickness(0, 4, 0, 0);
            h.Children.Add(s);
            return h;
        }

        // ========================================================= views =========================================================
        private void BuildViews()
        {
            // The call order sets the order of the view hosts inside contentRef.
            BuildOverview();
            BuildInput();
            BuildDict();
            BuildUpdate();
            BuildAbout();
        }

        // 总览: login card when logged out; stat tiles and cloud card when logged in.
        private void BuildOverview()
        {
            StackPanel body;
            MkView("overview", out body);
            body.Children.Add(ViewHead("总览", "输入法运行状态与账号概览"));
            // RenderStatus fills this bar from the Status "notice" value.
            OverviewNotice = Msg("notice");
            body.Children.Add(OverviewNotice);

            // ---- login card (wide, shown when logged out) ----
            LoginAccount = new TextBox { Style = (Style)Theme.Res["Input"], MaxLength = 64 };
            LoginPassword = new PasswordBox { Style = (Style)Theme.Res["Pwd"], MaxLength = 64 };
            LoginRemember = Toggle("记住密码", true);
            LoginAuto = Toggle("下次自动登录", false);
            // Turning auto-login on also turns on remember-password, since auto-login needs a
            // saved password. Turning either off does not change the other.
            LoginAuto.Click += (s, e) => { if (LoginAuto.IsChecked == true) LoginRemember.IsChecked = true; };
            LoginError = Msg("err");
            // The async lambda awaits Login, so the click handler does not return until Login has
            // finished running.
            LoginBtn = MkBtn("登 录", "BtnPrimary", async (s, e) => await Login());
            LoginBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            StackPanel opts = Row(LoginRemember, LoginAuto);
            opts.Margin = new Thickness(0, 6, 0, 14);
            // OpenLink reports failures through a toast instead of letting them reach the click
            // handler.
            Button btnReg = MkBtn("注册账号", "BtnLink", (s, e) => OpenLink("https://account.example/register"));
            Button btnForgot = MkBtn("忘记密码", "BtnLink", (s, e) => OpenLink("https://account.example/forgot-password"));
            StackPanel links = Row(btnReg, T("·", 13, "Muted", FontWeights.Normal), btnForgot);
            links.HorizontalAlignment = HorizontalAlignment.Center;
            links.Margin = new Thickness(0, 14, 0, 0);
            Border lc = Card("登录 JalroTor 账号", null,
                T("一个账号通行全部产品矩阵。支持手机号 / 邮箱 / 游号 / 用户名。", 13, "Muted", FontWeights.Normal),
                Field("账号", LoginAccount),
                Field("密码", LoginPassword),
                opts, LoginError, LoginBtn, links);
            // The login card is limited to 420 wide and aligned left, rather than filling the 760
            // body.
            lc.MaxWidth = 420;
            lc.HorizontalAlignment = HorizontalAlignment.Left;
            LoginCard = lc;
            body.Children.Add(lc);
            // Enter in password submits
            LoginPassword.KeyDown += (s, e) =>
            {
                // The returned Task is not awaited, so an exception that escapes Login is not
                // observed here. Login catches its own exceptions, and e.Handled stops the
                // Return key from reaching other handlers. A disabled button means a sign-in is
                // running, so Return starts no second one.
                if (e.Key == Key.Return) { e.Handled = true; if (LoginBtn.IsEnabled) Login(); }
            };
            LoginAccount.KeyDown += (s, e) =>
            {
                // Return in the account box moves focus to the password box, where a second Return
                // submits.
                if (e.Key == Key.Return) { e.Handled = true; LoginPassword.Focus(); }
            };

            // ---- login status (shown when logged in) ----
            StatusPanel = new StackPanel { Visibility = Visibility.Collapsed };
            // The dashes are placeholders until RenderStatus fills in real values.
            StatAccount = T("—", 18, "Text", FontWeights.Bold);
            StatAccountSub = T("游号 —", 12, "Muted", FontWeights.Normal);
            StatAuth = T("—", 18, "Text", FontWeights.Bold);
            StatAuthSub = T("基础打字始终可用", 12, "Muted", FontWeights.Normal);
            StatVersion = T("—", 18, "Text", FontWeights.Bold);
            StatDevice = T("—", 12, "Text", FontWeights.Normal);
            // The same gap is used as the spacer column width and the spacer row height, so tiles
            // sit equally apart in both directions.
            double gap = 14;
            Grid sg = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            // column = left/right half, row = a stat line (account|auth / version|device).
            sg.ColumnDefinitions.Add(new ColumnDefinition());
            sg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gap) });
            sg.ColumnDefinitions.Add(new ColumnDefinition());
            sg.RowDefinitions.Add(new RowDefinition());
            sg.RowDefinitions.Add(new RowDefinition { Height = new GridLength(gap) });
            sg.RowDefinitions.Add(new RowDefinition());
            Border c1 = StatCard("账号", StatAccount, StatAccountSub);
            Border c2 = StatCard("授权状态", StatAuth, StatAuthSub);
            Border c3 = StatCard("输入法版本", StatVersion,
                T("CalnoZa · 永久免费无广告", 12, "Muted", FontWeights.Normal));
            Border c4 = StatCard("设备标识", StatDevice,
                T("仅用于授权与更新统计", 12, "Muted", FontWeights.Normal));
            // The tiles go into rows and columns 0 and 2; row 1 and column 1 are the empty
            // spacers.
            Grid.SetColumn(c1, 0); Grid.SetRow(c1, 0);
            Grid.SetColumn(c2, 2); Grid.SetRow(c2, 0);
            Grid.SetColumn(c3, 0); Grid.SetRow(c3, 2);
            Grid.SetColumn(c4, 2); Grid.SetRow(c4, 2);
            sg.Children.Add(c1); sg.Children.Add(c2); sg.Children.Add(c3); sg.Children.Add(c4);
            StatusPanel.Children.Add(sg);
            // ---- cloud sync card ----
            CloudSyncBtn = MkBtn("同步用户资料", "Btn", async (s, e) => await CloudSync());
            Button btnOpen = MkBtn("打开数据目录", "BtnGhost", (s, e) => OpenDataDirAction());
            Button btnLogout = MkBtn("退出登录", "BtnGhost", (s, e) => LogoutAction());
            CloudAutoLogin = Toggle("下次自动登录", false);
            CloudAutoLogin.Margin = new Thickness(0, 10, 0, 0);
            // RenderStatus resets this toggle's checked state from Status "auto_login" each time
            // it runs.
            CloudAutoLogin.Click += (s, e) => AutoLoginAction();
            CloudAutoHint = T("登录凭据使用 Windows DPAPI 加密保存在本机。", 12, "Muted", FontWeights.Normal);
            CloudAutoHint.Margin = new Thickness(0, 6, 0, 0);
            CloudError = Msg("err");
            CloudOk = Msg("ok");
            StackPanel row = Row(CloudSyncBtn, btnOpen, btnLogout);
            row.Margin = new Thickness(0, 0, 0, 10);
            StatusPanel.Children.Add(Card("云服务", "账号 · 授权 · 本机数据",
                row,
                T("同步用户资料仅将本机词库快照写入本机同步目录，用于备份与迁移；本程序不会上传任何已输入文本（红线 D33）。",
                    12, "Muted", FontWeights.Normal),
                T("账号令牌加密保存在本机；退出登录会一并清除保存的账号密码。",
                    12, "Muted", FontWeights.Normal),
                CloudAutoLogin, CloudAutoHint, CloudError, CloudOk));

            body.Children.Add(StatusPanel);
        }

        // Compact stat tile used in the overview.
        private Border StatCard(string label, TextBlock value, TextBlock sub)
        {
            StackPanel sp = new StackPanel();
            sp.Children.Add(T(label, 12, "Muted", FontWeights.Normal));
            // This changes the caller's TextBlock itself, which is also the field RenderStatus
            // writes to.
            value.Margin = new Thickness(0, 4, 0, 4);
            sp.Children.Add(value);
            sp.Children.Add(sub);
            Border c = Card(null, null, sp);
            c.Margin = new Thickness(0);
            return c;
        }

        // Refresh the login/status area from the latest Status snapshot.
        public void RenderStatus()
        {
            // The Status reference is read once, so the whole refresh uses one snapshot. A null
            // Status leaves the UI unchanged.
            Dictionary<string, object> st = Status;
            if (st == null) return;
            // logged_in, uh, nickname, state, notice and device_id are read by indexer, so they
            // must be present. saved_account and auto_login are guarded by ContainsKey.
            // Convert.ToString turns a null value into "", so the Length checks below hold.
            bool logged = Convert.ToBoolean(st["logged_in"]);
            LoginCard.Visibility = logged ? Visibility.Collapsed : Visibility.Visible;
            StatusPanel.Visibility = logged ? Visibility.Visible : Visibility.Collapsed;
            // user card
            string uh = Convert.ToString(st["uh"]);
            string nick = Convert.ToString(st["nickname"]);
            // The nickname wins, then "游号 " plus uh, then "已登录". For example, an empty nickname
            // with uh "1234" gives "游号 1234".
            string display = nick.Length > 0 ? nick : (uh.Length > 0 ? "游号 " + uh : "已登录");
            UserName.Text = logged ? display : "未登录";
            UserSub.Text = logged ? (uh.Length > 0 ? "游号 " + uh : Convert.ToString(st["state"])) : "登录管理账号与授权";
            // The avatar shows the first character of the display text; for "游号 1234" that is "游".
            UserAvatar.Text = logged ? (display.Length > 0 ? display.Substring(0, 1) : "U") : "未";
            // The tiles are updated only when logged in. Otherwise they keep their old values
            // behind the collapsed panel.
            if (logged)
            {
                StatAccount.Text = display;
                StatAccountSub.Text = uh.Length > 0 ? "游号 " + uh : "—";
                bool ent = Convert.ToBoolean(st["enterprise_allowed"]);
                // The state text is shown only when enterprise_allowed is true.
                StatAuth.Text = ent ? Convert.ToString(st["state"]) : "已登录";
                StatAuthSub.Text = ent ? "授权有效 · 基础打字恒可用" : "基础打字始终可用（不依赖账号）";
                StatVersion.Text = Backend.ImeVersion();
                StatDevice.Text = Convert.ToString(st["device_id"]);
                bool savedAcct = st.ContainsKey("saved_account") && Convert.ToBoolean(st["saved_account"]);
                bool autoLogin = st.ContainsKey("auto_login") && Convert.ToBoolean(st["auto_login"]);
                CloudAutoLogin.IsChecked = autoLogin;
                // Without a saved account the auto-login toggle is disabled, because there is no
                // stored credential to log in with.
                CloudAutoLogin.IsEnabled = savedAcct;
                CloudAutoHint.Text = savedAcct
                    ? "登录凭据使用 Windows DPAPI 加密保存在本机，仅用于下次登录。"
                    : "本次登录未保存密码；如需自动登录，请退出后重新登录并勾选「记住密码」。";
            }
            string note = Convert.ToString(st["notice"]);
            // The notice is refreshed whether or not the user is logged in, and an empty notice
            // hides the bar.
            SetMsg(OverviewNotice, note.Length > 0 ? note : null);
        }

        // ---------------------------------------------------------- cloud actions ----------------------------------------------------------
        // User-data cloud sync: reports that the feature is not available yet.
        private async Task CloudSyncUserData()
        {
            // The success bar is cleared first, so only the "not available" message stays visible.
            SetMsg(CloudOk, null);
            SetMsg(CloudError, "用户资料云同步将在「模块 4 · cloud_sync」加入；本机个人词库与候选记录可先导出/备份。");
            // Awaiting an already completed task makes the method finish at once with no further
            // work.
            await Task.FromResult(0);
        }
        private void OpenLink(string url)
        {
            // Errors from opening the URL are shown in a toast instead of being passed on to the
            // caller.
            try { Backend.OpenUrl(url); }
            catch (Exception e) { Toast(e.Message); }
        }
    }
}
