/*
 * Builds the settings centre's main window and runs its shared chrome: a fixed sidebar with
 * navigation, user card and theme button, a content grid, and a toast and a confirm overlay that
 * span both columns. ActivateView switches the visible host in ViewHosts and restyles the matching
 * entries of NavBtns and NavBars, so the three maps must share the same keys. BuildShell must run
 * before ActivateView, Toast, ConfirmAsync or ShowUpdateBadge, because they use the controls it
 * creates. The settings helpers normalise what Backend returns. The nested editor window loads and
 * saves one user dictionary off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CalnoZa
{
    internal partial class CenterApp
    {
        // ========================================================= shell =========================================================
        // Window, sidebar (brand, navigation, user card, theme toggle), the content area the views
        // add themselves to, and the toast and confirm overlays above both.
        private void BuildShell()
        {
            Win = new Window
            {
                Title = "CalnoZa 设置中心",
                Width = 1080, Height = 720, MinWidth = 860, MinHeight = 560,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = Theme.Br("Bg"),
                FontFamily = new FontFamily("Microsoft YaHei UI"),
            };
            // The hook needs the window handle, which exists only from SourceInitialized on.
            Win.SourceInitialized += delegate { MaximizeFix.Hook(Win); };
            RootGrid = new Grid();
            // The sidebar column is fixed at 232 pixels. The second column has the default star
            // width, so the content takes whatever width is left.
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(232) });
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition());
            Win.Content = RootGrid;

            TextBlock title = T("CalnoZa 设置中心", 15, "Text", FontWeights.Bold);
            title.VerticalAlignment = VerticalAlignment.Center;
            StackPanel brand = Row(BrandMark(32), title);
            brand.Margin = new Thickness(20, 24, 20, 24);

            NavPanel = new StackPanel { Margin = new Thickness(12, 0, 12, 0) };
            // nav and icons are paired by index, so both arrays must keep the same length and
            // order. If nav is longer, icons[i] throws; if icons is longer, the extra icons are
            // never shown.
            string[][] nav = {
                new[] { "overview", "总览" }, new[] { "input", "输入法" }, new[] { "dict", "词典管理" },
                new[] { "update", "版本更新" }, new[] { "about", "关于" } };
            Func<FrameworkElement>[] icons = { IconOverview, IconInput, IconDict, IconUpdate, IconAbout };
            for (int i = 0; i < nav.Length; i++)
            {
                // key is declared inside the loop, so each Click delegate captures its own value
                // and not the last one.
                string key = nav[i][0];
                FrameworkElement icon = icons[i]();
                StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
                content.Children.Add(icon);
                // No Foreground of its own, so the label follows the button like the icon does.
                content.Children.Add(new TextBlock { Text = nav[i][1], Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                // Only the update entry gets the dot. It is kept in UpdateBadge for
                // ShowUpdateBadge and starts collapsed.
                if (key == "update")
                {
                    UpdateBadge = new Border
                    {
                        Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = Theme.Br("Err"),
                        Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed,
                    };
                    content.Children.Add(UpdateBadge);
                }
                Button b = new Button { Content = content, Style = (Style)Theme.Res["Nav"], HorizontalAlignment = HorizontalAlignment.Stretch };
                b.Click += delegate { ActivateView(key); };
                BindIconBrush(icon, b);
                // This is the active marker. It sits in the same Grid cell as the button and is
                // added after it, so it is drawn over the button's left edge. ActivateView
                // switches it between Visible and Hidden.
                Rectangle bar = new Rectangle
                {
                    Width = 3, Height = 18, RadiusX = 1.5, RadiusY = 1.5, Fill = Theme.Br("Accent"),
                    HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Hidden,
                };
                Grid item = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                item.Children.Add(b);
                item.Children.Add(bar);
                // ActivateView indexes both maps with every ViewHosts key, so a view without an
                // entry here makes it throw KeyNotFoundException.
                NavBtns[key] = b;
                NavBars[key] = bar;
                NavPanel.Children.Add(item);
            }

            // User card, filled by RenderStatus.
            UserAvatar = new TextBlock
            {
                FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            // A corner radius of half the 36-pixel size turns the border into a circle.
            Border avatar = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Background = Theme.Br("Accent"), Child = UserAvatar };
            UserName = T("未登录", 13, "Text", FontWeights.SemiBold);
            UserSub = T("登录管理账号与授权", 11, "Muted", FontWeights.Normal);
            StackPanel who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            who.Children.Add(UserName);
            who.Children.Add(UserSub);
            Border userCard = new Border
            {
                Background = Theme.Br("Surface2"), BorderBrush = Theme.Br("Border"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Margin = new Thickness(12, 0, 12, 8),
                Child = Row(avatar, who),
            };

            // Theme toggle: system → light → dark, saved by CycleTheme.
            ThemeIconLight = SunIcon();
            ThemeIconDark = MoonIcon();
            ThemeLabel = new TextBlock { Text = "跟随系统", Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            StackPanel tc = new StackPanel { Orientation = Orientation.Horizontal };
            tc.Children.Add(ThemeIconLight);
            tc.Children.Add(ThemeIconDark);
            tc.Children.Add(ThemeLabel);
            // It reuses the Nav style, so it gets the same hover look as the navigation buttons.
            Button themeBtn = new Button { Content = tc, Style = (Style)Theme.Res["Nav"], Margin = new Thickness(12, 0, 12, 16) };
            themeBtn.Click += delegate { CycleTheme(); };
            BindIconBrush(ThemeIconLight, themeBtn);
            BindIconBrush(ThemeIconDark, themeBtn);

            // The first bottom-docked child sits lowest, so the toggle is under the user card.
            DockPanel side = new DockPanel();
            DockPanel.SetDock(brand, Dock.Top);
            side.Children.Add(brand);
            DockPanel.SetDock(themeBtn, Dock.Bottom);
            side.Children.Add(themeBtn);
            DockPanel.SetDock(userCard, Dock.Bottom);
            side.Children.Add(userCard);
            // NavPanel is added last and not docked, so it fills the space left between the brand
            // and the user card.
            side.Children.Add(NavPanel);
            RootGrid.Children.Add(new Border
            {
                Background = Theme.Br("Surface"), BorderBrush = Theme.Br("Border"), BorderThickness = new Thickness(0, 0, 1, 0), Child = side,
            });

            contentRef = new Grid();
            Grid.SetColumn(contentRef, 1);
            RootGrid.Children.Add(contentRef);

            // The text is drawn in the Surface brush over a Text or Err background, which inverts
            // the normal colours.
            ToastText = new TextBlock { FontSize = 13, Foreground = Theme.Br("Surface"), TextWrapping = TextWrapping.Wrap };
            // IsHitTestVisible is false, so the toast never catches clicks meant for the controls
            // under it.
            ToastBox = new Border
            {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 10, 16, 10), Margin = new Thickness(0, 0, 0, 28),
                MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                Visibility = Visibility.Collapsed, IsHitTestVisible = false, Child = ToastText,
            };
            Grid.SetColumnSpan(ToastBox, 2);
            RootGrid.Children.Add(ToastBox);
            ToastTimer = new DispatcherTimer();
            // A single timer serves every toast. Tick stops it, so each toast hides once and the
            // timer stays idle until the next Toast call.
            ToastTimer.Tick += delegate { ToastTimer.Stop(); ToastBox.Visibility = Visibility.Collapsed; };

            ModalTitle = T("", 16, "Text", FontWeights.SemiBold);
            ModalBody = T("", 13, "Muted", FontWeights.Normal);
            ModalBody.Margin = new Thickness(0, 10, 0, 20);
            // Both buttons hide the scrim and complete the pending task of ConfirmAsync.
            // TrySetResult makes a second completion a no-op instead of an exception.
            ModalCancel = MkBtn("取消", "BtnGhost", delegate { ModalScrim.Visibility = Visibility.Collapsed; ModalTcs.TrySetResult(false); });
            ModalOk = MkBtn("确定", "BtnPrimary", delegate { ModalScrim.Visibility = Visibility.Collapsed; ModalTcs.TrySetResult(true); });
            StackPanel acts = Row(ModalCancel, ModalOk);
            acts.HorizontalAlignment = HorizontalAlignment.Right;
            Border dlg = Card(null, null, ModalTitle, ModalBody, acts);
            dlg.Width = 420;
            dlg.HorizontalAlignment = HorizontalAlignment.Center;
            dlg.VerticalAlignment = VerticalAlignment.Center;
            // The scrim is added last and spans both columns. It is drawn above everything, and
            // while it is visible it takes all clicks on the sidebar and content.
            ModalScrim = new Grid { Background = Theme.Br("Scrim"), Visibility = Visibility.Collapsed };
            ModalScrim.Children.Add(dlg);
            Grid.SetColumnSpan(ModalScrim, 2);
            RootGrid.Children.Add(ModalScrim);
        }

        private void ActivateView(string view)
        {
            // An unknown key falls back to the overview, so ActivateView("x") shows "overview".
            if (!ViewHosts.ContainsKey(view)) view = "overview";
            foreach (KeyValuePair<string, ScrollViewer> kv in ViewHosts)
            {
                bool on = kv.Key == view;
                kv.Value.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                NavBars[kv.Key].Visibility = on ? Visibility.Visible : Visibility.Hidden;
                Button b = NavBtns[kv.Key];
                // Inactive buttons drop their local values so the Nav style and its hover apply again.
                if (on)
                {
                    b.Background = Theme.Br("AccentSoft");
                    b.Foreground = Theme.Br("Accent");
                    b.FontWeight = FontWeights.SemiBold;
                }
                else
                {
                    b.ClearValue(Control.BackgroundProperty);
                    b.ClearValue(Control.ForegroundProperty);
                    b.ClearValue(Control.FontWeightProperty);
                }
            }
            currentView = view;
            // LoadDict's DictLoaded guard makes this load only the first time.
            if (view == "dict") LoadDict();
        }

        private void Toast(string text)
        {
            Toast(text, "info");
        }

        private void Toast(string text, string kind)
        {
            ToastText.Text = text;
            // Any kind other than "err" is treated as info. Err gets the Err background for 5
            // seconds, and everything else gets the Text background for 3 seconds.
            ToastBox.Background = Theme.Br(kind == "err" ? "Err" : "Text");
            // The timer is stopped and started again, so a new toast gets its full time. An info
            // toast at 0 s followed by an error at 2 s hides at 7 s.
            ToastTimer.Stop();
            ToastTimer.Interval = TimeSpan.FromSeconds(kind == "err" ? 5 : 3);
            ToastTimer.Start();
            ToastBox.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The task completes with true for the OK button and false for cancel. Only the OK label
        /// changes; cancel keeps its text.
        /// </summary>
        private Task<bool> ConfirmAsync(string title, string body, string okText)
        {
            ModalTitle.Text = title;
            ModalBody.Text = body;
            ModalOk.Content = okText;
            // A fresh TaskCompletionSource per call ties the buttons to this call's task.
            ModalTcs = new TaskCompletionSource<bool>();
            ModalScrim.Visibility = Visibility.Visible;
            return ModalTcs.Task;
        }

        private void ShowUpdateBadge(bool on)
        {
            UpdateBadge.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        private static FrameworkElement BrandMark(double size)
        {
            // The corner radius is a quarter of the size and the glyph half of it, so a size of 32
            // gives a radius of 8 and a font size of 16.
            return new Border
            {
                Width = size, Height = size, CornerRadius = new CornerRadius(size / 4), Background = Theme.Br("Accent"),
                Child = new TextBlock
                {
                    Text = "中", FontSize = size * 0.5, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
        }

        // ========================================================= settings =========================================================
        // Backend.GetInputSettings made usable: schemaList as a List<object> that ToggleSchema and
        // SaveSettings cast (the JSON reader gives an ArrayList), and keys an older settings.json
        // lacks filled with Backend's defaults.
        private static Dictionary<string, object> NormalizeSettings(Dictionary<string, object> settings)
        {
            // Only missing keys are filled, and values already present are kept as they are.
            foreach (KeyValuePair<string, object> kv in Backend.DefaultInputSettings())
                if (!settings.ContainsKey(kv.Key)) settings[kv.Key] = kv.Value;
            // Each call replaces schemaList with a new List<object> holding string copies.
            settings["schemaList"] = new List<object>(SchemaList(settings));
            return settings;
        }

        private static List<string> SchemaList(Dictionary<string, object> settings)
        {
            List<string> list = new List<string>();
            // Each item passes through Convert.ToString, so a null item becomes an empty string. A
            // string value is itself enumerable and would split into one-character entries.
            foreach (object o in (System.Collections.IEnumerable)settings["schemaList"]) list.Add(Convert.ToString(o));
            return list;
        }

        // ========================================================= dictionary editor =========================================================
        // Edits one user dictionary in memory (search, add, change, delete) and saves it back in one
        // replace. Saved is set only after a save went through.
        private sealed class DictEditorWindow : Window
        {
            public bool Saved;
            private readonly string name;
            /// <summary>
            /// This collection is both the grid's ItemsSource and the source of the saved snapshot,
            /// so adds and removes show at once and are what gets saved.
            /// </summary>
            private readonly ObservableCollection<DictEntry> entries = new ObservableCollection<DictEntry>();
            private readonly DataGrid grid;
            private readonly Border error;
            private readonly Button save;

            public DictEditorWindow(Window owner, string name)
            {
                this.name = name;
                Owner = owner;
                Title = "编辑词典 · " + name;
                Width = 680;
                Height = 560;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                Background = Theme.Br("Bg");

                // With CanUserAddRows false, new rows come only from the add button. With
                // CanUserDeleteRows true, the Delete key also removes selected rows from entries.
                grid = new DataGrid
                {
                    ItemsSource = entries, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = true,
                    HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                    Background = Theme.Br("Surface"), RowBackground = Theme.Br("Surface"), Foreground = Theme.Br("Text"),
                    BorderBrush = Theme.Br("Border"), HorizontalGridLinesBrush = Theme.Br("Border"), Margin = new Thickness(0, 0, 0, 12),
                };
                grid.Columns.Add(new DataGridTextColumn { Header = "词条", Binding = new Binding("Word"), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
                grid.Columns.Add(new DataGridTextColumn { Header = "编码", Binding = new Binding("Code"), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
                grid.Columns.Add(new DataGridTextColumn { Header = "权重", Binding = new Binding("Weight"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

                // The view refuses a new filter or a removal while a row is being edited, so every
                // action commits the edit first.
                TextBox search = new TextBox { Style = (Style)Theme.Res["Input"] };
                // This is the default view the DataGrid also uses, so a filter set here hides rows
                // in the grid.
                ICollectionView view = CollectionViewSource.GetDefaultView(entries);
                search.TextChanged += delegate
                {
                    grid.CommitEdit(DataGridEditingUnit.Row, true);
                    string q = search.Text.Trim();
                    // Matching is a case-sensitive substring test on word or code. A query that is
                    // blank after trimming removes the filter.
                    view.Filter = q.Length == 0 ? null : new Predicate<object>(o => ((DictEntry)o).Word.Contains(q) || ((DictEntry)o).Code.Contains(q));
                };
                Button add = MkBtn("添加词条", "BtnGhost", delegate
                {
                    // The search is cleared so the new, empty row is not filtered out.
                    search.Text = "";
                    // A new row starts with an empty word and code and a weight of 1, and it is
                    // saved that way if left unedited.
                    DictEntry entry = new DictEntry { Word = "", Code = "", Weight = 1 };
                    entries.Add(entry);
                    grid.SelectedItem = entry;
                    grid.ScrollIntoView(entry);
                });
                Button del = MkBtn("删除所选", "BtnGhost", delegate
                {
                    grid.CommitEdit(DataGridEditingUnit.Row, true);
                    // The selection is copied first, because removing entries changes
                    // SelectedItems while it would be enumerated.
                    foreach (DictEntry entry in grid.SelectedItems.Cast<DictEntry>().ToList()) entries.Remove(entry);
                });
                error = Msg("err");
                save = MkBtn("保存", "BtnPrimary", async delegate
                {
                    grid.CommitEdit(DataGridEditingUnit.Row, true);
                    // Saving works on a copy, so the background replace never reads the collection
                    // the grid may still change.
                    List<DictEntry> list = new List<DictEntry>(entries);
                    // The button stays disabled while the replace runs, which blocks a second
                    // concurrent save. It is enabled again only on failure.
                    save.IsEnabled = false;
                    SetMsg(error, null);
                    try
                    {
                        // The await resumes on the UI thread, so setting Saved, Close and SetMsg
                        // all run there.
                        await Task.Run(() => Backend.DictReplaceEntries(name, list));
                        Saved = true;
                        Close();
                    }
                    catch (Exception ex)
                    {
                        SetMsg(error, ex.Message);
                        save.IsEnabled = true;
                    }
                });
                StackPanel acts = Row(add, del, save);
                acts.HorizontalAlignment = HorizontalAlignment.Right;

                // Docking order puts the search on top and the buttons at the very bottom, with
                // the error line just above them. The grid fills the rest.
                DockPanel root = new DockPanel { Margin = new Thickness(20) };
                StackPanel top = Field("搜索词条或编码", search);
                DockPanel.SetDock(top, Dock.Top);
                root.Children.Add(top);
                DockPanel.SetDock(acts, Dock.Bottom);
                root.Children.Add(acts);
                DockPanel.SetDock(error, Dock.Bottom);
                root.Children.Add(error);
                root.Children.Add(grid);
                Content = root;
                // Load is called last because it uses save, error and entries, which are all
                // assigned above.
                Load();
            }

            // Save stays off until the entries are in, so a failed load can never be saved over
            // the dictionary as an empty list.
            private async void Load()
            {
                save.IsEnabled = false;
                try
                {
                    // The entries are fetched on a worker thread. They are added to the bound
                    // collection only after the await returns to the UI thread.
                    foreach (DictEntry entry in await Task.Run(() => Backend.DictEntries(name))) entries.Add(entry);
                    save.IsEnabled = true;
                }
                catch (Exception ex)
                {
                    SetMsg(error, ex.Message);
                }
            }
        }
    }
}
