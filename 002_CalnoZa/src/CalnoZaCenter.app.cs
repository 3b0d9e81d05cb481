/*
 * Builds two pages of the settings centre: input settings and dictionary management. The input
 * page edits the ordered schema id list in Settings["schemaList"] in place and redraws it after
 * each change. RenderInputSettings loads the combo boxes and toggles from Settings, and the save
 * and redeploy buttons act on what they hold. The dictionary page shows dictionaries and backup
 * snapshots as rows built from one DictRow template. The DictLoaded flag decides whether LoadDict
 * fetches the data again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

namespace CalnoZa {
  internal partial class CenterApp {

    // ========================== 输入 ==========================
    void BuildInput() {
      StackPanel page; var sv = MkView("input", out page);
      page.Children.Add(ViewHead("输入设置", "保存后自动重新部署，立即生效"));

      // Kept as a field so RenderSchemaList can clear and rebuild this panel after every toggle,
      // default change or "only this" action.
      SchemaListPanel = new StackPanel();
      page.Children.Add(Card("输入方案", "首位为默认方案，F4 可切换", (UIElement)SchemaListPanel));
      var h1 = T("拆字反查（u 模式）：先按 u，再依次输入各部件全拼，如 ukoukou → 吕、umumu → 林、uhuohuo → 炎；双拼下与双拼码冲突时改用 uU 开头（如 uUriuri → 昌）。", 13, "Text", FontWeights.Normal);
      h1.TextWrapping = TextWrapping.Wrap; h1.LineHeight = 21;
      var h2 = T("笔画反查：` + 笔画码（h 横 s 竖 p 撇 n 捺 z 折）。F4 切换方案；Ctrl+Shift+F 简繁切换；- / = 或 , / . 翻页。", 13, "Text", FontWeights.Normal);
      h2.TextWrapping = TextWrapping.Wrap; h2.LineHeight = 21; h2.Margin = new Thickness(0, 8, 0, 0);
      page.Children.Add(Card("输入快捷键", null, h1, h2));

      // These controls are created empty; RenderInputSettings, called at the end of this method,
      // fills their choices and current values from Settings.
      SetPageSize = MkCombo(); SetFontPoint = MkCombo(); SetScheme = MkCombo(); SetSchemeDark = MkCombo(); SetShift = MkCombo();
      SetHorizontal = Toggle("候选横排", false); SetInline = Toggle("编码内嵌于光标处", false);
      var co = Row(SetHorizontal, SetInline); co.Margin = new Thickness(0, 6, 0, 0);
      page.Children.Add(Card("候选窗口", null, TwoCol(Field("每页候选个数", SetPageSize), Field("字号（磅）", SetFontPoint)), TwoCol(Field("浅色配色", SetScheme), Field("深色配色", SetSchemeDark)), co));
      page.Children.Add(Card("按键行为", "组合输入中按 Shift 的动作；无组合时 Shift 切换中/英", Field("Shift 上屏行为", SetShift)));

      // 设置界面外观（即时生效）
      ThemeSeg = new StackPanel() { Orientation = Orientation.Horizontal };
      var seg = new Border() { BorderBrush = Theme.Br("Border"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
        Child = ThemeSeg, HorizontalAlignment = HorizontalAlignment.Left };
      // Each pair is a preference key and its label. pref is declared inside the loop, so each
      // Click handler captures its own key rather than the last one.
      foreach (string[] t in new string[][] { new string[]{"system","跟随系统"}, new string[]{"light","浅色"}, new string[]{"dark","深色"} }) {
        string pref = t[0];
        var b = new Button { Content = t[1], Style = (Style)Theme.Res["Seg"], Tag = pref };
        // The centre's own look applies at once and is saved on its own, before any 保存并生效;
        // ApplyThemeFromSettings marks the button whose Tag matches pref.
        b.Click += delegate { SetThemePref(pref); };
        ThemeSeg.Children.Add(b);
      }
      page.Children.Add(Card("设置中心外观", null, seg));

      SettingsError = Msg("err"); SettingsOk = Msg("ok");
      var btnDeploy = MkBtn("仅重新部署", "BtnGhost", delegate { Redeploy(); });
      var btnSave = MkBtn("保存并生效", "BtnPrimary", async delegate { await SaveSettings(); });
      // The first column stretches to hold the error and success messages, and the Auto column
      // keeps the two action buttons at their natural width on the right.
      var grd = new Grid() { Margin = new Thickness(0, 14, 0, 4) };
      grd.ColumnDefinitions.Add(new ColumnDefinition()); grd.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
      var msg = new StackPanel(); msg.Children.Add(SettingsError); msg.Children.Add(SettingsOk);
      Grid.SetColumn(msg, 0); grd.Children.Add(msg);
      var act = Row(btnDeploy, btnSave); act.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(act, 1); grd.Children.Add(act);
      page.Children.Add(grd);

      // Runs last because it reads every control field assigned above; calling it earlier would
      // reach fields that are still null.
      RenderInputSettings();
    }

    /// <summary>
    /// Writes only when the Border's child is a TextBlock; any other child leaves the box unchanged
    /// and raises no error.
    /// </summary>
    static void SetMsgText(Border box, string text) {
      var tb = box.Child as TextBlock;
      if (tb != null) tb.Text = text;
    }

    /// <summary>
    /// Each stored setting is converted to a string key and matched against an option list. For
    /// example, a stored pageSize of 5 becomes "5", which is the key of the option labelled "5 个".
    /// </summary>
    void RenderInputSettings() {
      var s = Settings;
      RenderSchemaList();
      var pages = new List<KeyValuePair<string, string>>();
      for (int i = 1; i <= 9; i++) pages.Add(new KeyValuePair<string, string>(i.ToString(), i + " 个"));
      FillSelect(SetPageSize, pages, Convert.ToString(s["pageSize"]));
      // Only these ten point sizes are offered as choices.
      int[] pts = new int[] { 10, 12, 14, 16, 18, 20, 22, 24, 28, 32 };
      var fonts = new List<KeyValuePair<string, string>>();
      foreach (int p in pts) fonts.Add(new KeyValuePair<string, string>(p.ToString(), p + " 磅"));
      FillSelect(SetFontPoint, fonts, Convert.ToString(s["fontPoint"]));
      var schemes = new List<KeyValuePair<string, string>>();
      foreach (string[] sn in SchemeNames) schemes.Add(new KeyValuePair<string, string>(sn[0], sn[1]));
      FillSelect(SetScheme, schemes, Convert.ToString(s["colorScheme"]));
      FillSelect(SetSchemeDark, schemes, Convert.ToString(s["colorSchemeDark"]));
      SetHorizontal.IsChecked = Convert.ToBoolean(s["horizontal"]);
      SetInline.IsChecked = Convert.ToBoolean(s["inlinePreedit"]);
      var modes = new List<KeyValuePair<string, string>> {
        new KeyValuePair<string, string>("commit_code", "上屏原始字母（默认）"),
        new KeyValuePair<string, string>("commit_text", "上屏当前候选中文"),
        new KeyValuePair<string, string>("inline_ascii", "临时内嵌英文"),
        new KeyValuePair<string, string>("clear", "清空组合内容")
      };
      // A missing or unknown shiftBehavior falls back to commit_code, so a stored "foo" selects
      // the first mode.
      string mode = s.ContainsKey("shiftBehavior") ? Convert.ToString(s["shiftBehavior"]) : "commit_code";
      if (mode != "commit_code" && mode != "commit_text" && mode != "inline_ascii" && mode != "clear") mode = "commit_code";
      FillSelect(SetShift, modes, mode);
      ApplyThemeFromSettings();
    }

    /// <summary>
    /// Rebuilds the whole panel: enabled schemas first, in their stored order, then every known
    /// schema not yet enabled. With an empty list the note is shown and the loop adds nothing;
    /// enabled[0] is read only inside the loop, so it is never indexed when empty.
    /// </summary>
    void RenderSchemaList() {
      SchemaListPanel.Children.Clear();
      List<string> enabled = SchemaList(Settings);
      SchemaListPanel.Children.Add(RowHint("已启用 · 排在首位的是默认方案；打字时按 F4 可临时切换"));
      if (enabled.Count == 0) {
        var none = EmptyNote("至少启用一个输入方案");
        none.Visibility = Visibility.Visible;
        SchemaListPanel.Children.Add(none);
      }
      // Only the first enabled id is drawn as the default.
      foreach (string id in enabled) SchemaListPanel.Children.Add(SchemaRow(id, true, enabled[0] == id));
      var rest = new List<string>();
      // Each Schemas entry holds the schema id at index 0.
      foreach (string[] sc in Schemas) if (!enabled.Contains(sc[0])) rest.Add(sc[0]);
      if (rest.Count > 0) {
        SchemaListPanel.Children.Add(RowHint("可选方案 · 点击任意一行即可启用"));
        foreach (string id in rest) SchemaListPanel.Children.Add(SchemaRow(id, false, false));
      }
    }

    TextBlock RowHint(string text) {
      var tx = T(text, 12, "Muted", FontWeights.Normal);
      tx.TextWrapping = TextWrapping.Wrap;
      tx.Margin = new Thickness(2, 4, 0, 8);
      return tx;
    }

    /// <summary>
    /// Lays out one schema as three columns: a display-only switch, the name with its id, and
    /// optional tools. The tools are a "默认" chip for the default, "设为默认" for other enabled rows,
    /// and nothing for disabled rows.
    /// </summary>
    Border SchemaRow(string id, bool on, bool isDefault) {
      var row = new Border {
        Background = Theme.Br("Surface2"), BorderBrush = isDefault ? Theme.Br("Accent") : Theme.Br("Border"),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
        Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 0, 0, 6), Cursor = Cursors.Hand
      };
      var grid = new Grid();
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      grid.ColumnDefinitions.Add(new ColumnDefinition());
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      var sw = Toggle("", on);
      sw.IsHitTestVisible = false; sw.Focusable = false;   // 点击开关 = 点击整行
      sw.VerticalAlignment = VerticalAlignment.Center;
      Grid.SetColumn(sw, 0); grid.Children.Add(sw);
      var label = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
      label.Children.Add(T(SchemaName(id), 13, "Text", FontWeights.Normal));
      var code = T(id, 11, "Muted", FontWeights.Normal); code.Margin = new Thickness(6, 1, 0, 0);
      label.Children.Add(code);
      Grid.SetColumn(label, 1); grid.Children.Add(label);
      var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
      if (isDefault) {
        var chip = new Border { Background = Theme.Br("AccentSoft"), CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 1, 8, 1),
          VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        chip.Child = T("默认", 11, "Accent", FontWeights.SemiBold);
        tools.Children.Add(chip);
      } else if (on) {
        var bd = MkBtn("设为默认", "BtnLink", delegate { SetDefaultSchema(id); }); bd.Margin = new Thickness(6, 0, 0, 0);
        tools.Children.Add(bd);
      }
      // "仅用此项" appears only on enabled rows when more than one schema is enabled, because with one
      // it would change nothing.
      if (on && SchemaList(Settings).Count > 1) {
        var ot = MkBtn("仅用此项", "BtnLink", delegate { OnlySchema(id); }); ot.Margin = new Thickness(10, 0, 0, 0);
        tools.Children.Add(ot);
      }
      if (tools.Children.Count > 0) { Grid.SetColumn(tools, 2); grid.Children.Add(tools); }
      row.Child = grid;
      // Local copies so the event handlers below keep this row's id and default state.
      string sid = id;
      var hoverBr = Theme.Br("Surface3"); var normBr = Theme.Br("Surface2");
      var defBr = Theme.Br("Accent"); var borBr = Theme.Br("Border");
      bool isDef = isDefault;
      // The preview (tunnelling) event reaches the row before its inner buttons. InsideButton
      // stops a click on "设为默认" or "仅用此项" from also toggling the schema.
      row.PreviewMouseLeftButtonUp += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) {
        if (!InsideButton((DependencyObject)e.OriginalSource, row)) ToggleSchema(sid);
      };
      row.MouseEnter += delegate { row.Background = hoverBr; };
      // Leaving restores the background and the border that matches the row's default state.
      row.MouseLeave += delegate { row.Background = normBr; row.BorderBrush = isDef ? defBr : borBr; };
      return row;
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element and stops at the row. Any ButtonBase met
    /// on the way returns true; reaching the row or a null parent returns false.
    /// </summary>
    static bool InsideButton(DependencyObject node, DependencyObject stop) {
      while (node != null && node != stop) {
        if (node is ButtonBase) return true;
        node = VisualTreeHelper.GetParent(node);
      }
      return false;
    }

    /// <summary>
    /// A present id is removed unless it is the last one, which shows a toast instead; a missing id
    /// is appended at the end. For example, toggling a in [a,b] gives [b], which makes b the
    /// default; toggling b again is refused, and adding c gives [b,c]. Nothing is saved here.
    /// </summary>
    void ToggleSchema(string id) {
      var list = (List<object>)Settings["schemaList"];
      int i = list.IndexOf(id);
      if (i >= 0) { if (list.Count <= 1) { Toast("至少保留一个输入方案"); return; } list.RemoveAt(i); }
      else list.Add(id);
      RenderSchemaList();
    }
    /// <summary>
    /// i &lt;= 0 covers both an id that is absent (-1) and one that is already first (0). For
    /// example, c in [a,b,c] gives [c,a,b].
    /// </summary>
    void SetDefaultSchema(string id) {
      var list = (List<object>)Settings["schemaList"];
      int i = list.IndexOf(id);
      if (i <= 0) return;
      list.RemoveAt(i); list.Insert(0, id);
      RenderSchemaList();
    }
    /// <summary>
    /// Returns early when id is already the only entry; otherwise it replaces the whole list with
    /// id. Like the other list edits, this changes Settings only in memory.
    /// </summary>
    void OnlySchema(string id) {
      var list = (List<object>)Settings["schemaList"];
      if (list.Count == 1 && Convert.ToString(list[0]) == id) return;
      list.Clear(); list.Add(id); RenderSchemaList();
      Toast("已改为只用「" + SchemaName(id) + "」，记得点「保存并生效」");
    }
    // ========================== 词典 ==========================
    void BuildDict() {
      // The page has four parts: the dictionary list, bulk import into a chosen dictionary,
      // snapshot restore, and a bottom row of global actions.
      StackPanel page; var sv = MkView("dict", out page);
      page.Children.Add(ViewHead("词典管理", "查看、编辑、备份本机用户词库 · 可搜索增删改词条 · 数据仅存本机"));
      DictCount = T("加载中…", 12, "Muted", FontWeights.Normal);
      DictEmpty = EmptyNote("暂无用户词典。开始输入后，输入法会自动积累你的用词习惯。");
      DictListPanel = new StackPanel();
      DictError = Msg("err");
      var cardDict = Card("用户词典", null, DictEmpty, DictListPanel, DictError);
      ((Grid)((StackPanel)cardDict.Child).Children[0]).Children.Add(DictCount);
      DictCount.HorizontalAlignment = HorizontalAlignment.Right;
      page.Children.Add(cardDict);

      ImportTarget = MkCombo();
      var pick = MkBtn("选择文本文件…", "BtnGhost", delegate { PickImportFile(); });
      pick.VerticalAlignment = VerticalAlignment.Bottom;
      pick.Margin = new Thickness(12, 0, 0, 14);
      var impRow = new Grid();
      impRow.ColumnDefinitions.Add(new ColumnDefinition()); impRow.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
      Grid.SetColumn(ImportTarget, 0); Grid.SetColumn(pick, 1);
      impRow.Children.Add(Field("目标词典", ImportTarget)); impRow.Children.Add(pick);
      // Import lines are tab-separated: entry, code and an optional weight.
      page.Children.Add(Card("批量导入", "文本格式：词条⇥编码⇥权重（可省略）",
        impRow, T("合并导入不会删除已有词条；相同「词条 + 编码」以后导入的权重为准。需要删除或精修时，请使用词典行的「编辑」。", 12, "Muted", FontWeights.Normal)));

      SnapEmpty = EmptyNote("暂无快照。点击词典行的「备份」生成第一个快照。");
      SnapListPanel = new StackPanel();
      // Caps the snapshot list at 264 units high and scrolls beyond that.
      var snapScroll = new ScrollViewer { Style = (Style)Theme.Res["UniScroll"], MaxHeight = 264, Content = SnapListPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
      page.Children.Add(Card("快照恢复", "来自「备份」与用户资料同步", SnapEmpty, snapScroll));

      DictOk = Msg("ok");
      // Clearing DictLoaded first makes LoadDict fetch again instead of returning early.
      var btnRefresh = MkBtn("刷新", "BtnGhost", delegate { DictLoaded = false; LoadDict(); });
      var btnBackupAll = MkBtn("备份全部", "BtnGhost", async delegate { await DictBackupAction(); });
      var btnOpen = MkBtn("打开数据目录", "BtnGhost", delegate { OpenDataDirAction(); });
      var btnSync = MkBtn("同步用户资料", "BtnPrimary", async delegate { await SyncDicts(); });
      var dgrid = new Grid() { Margin = new Thickness(0, 14, 0, 4) };
      dgrid.ColumnDefinitions.Add(new ColumnDefinition()); dgrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
      Grid.SetColumn(DictOk, 0); dgrid.Children.Add(DictOk);
      var drow = Row(btnRefresh, btnBackupAll, btnOpen, btnSync); Grid.SetColumn(drow, 1); dgrid.Children.Add(drow);
      page.Children.Add(dgrid);
    }

    /// <summary>
    /// Returned collapsed; each caller decides when to show it, either explicitly or from an item
    /// count.
    /// </summary>
    static Border EmptyNote(string text) {
      var b = new Border { BorderBrush = Theme.Br("Border"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
        Background = Theme.Br("Surface2"), Padding = new Thickness(14, 18, 14, 18), Visibility = Visibility.Collapsed };
      var tx = T(text, 13, "Muted", FontWeights.Normal); tx.TextAlignment = TextAlignment.Center; tx.HorizontalAlignment = HorizontalAlignment.Center;
      b.Child = tx;
      return b;
    }

    void LoadDict() {
      // LoadDicts sets DictLoaded once both lists render, so later calls return early.
      if (DictLoaded) return;
      LoadDicts();
    }

    /// <summary>
    /// Rebuilds the dictionary rows and the import target combo together, so the combo always lists
    /// the same names. Each item reads "name", "bytes" and "ts". The first target is preselected
    /// when any dictionary exists.
    /// </summary>
    void RenderDicts(List<Dictionary<string, object>> dicts) {
      DictListPanel.Children.Clear();
      DictCount.Text = dicts.Count + " 个词典";
      DictEmpty.Visibility = dicts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
      ImportTarget.Items.Clear();
      foreach (var d in dicts) {
        string name = Convert.ToString(d["name"]);
        ImportTarget.Items.Add(new ComboBoxItem { Content = name, Tag = name });
        var row = DictRow(); var g = (Grid)row.Child; var info = (StackPanel)g.Children[0]; var actions = (StackPanel)g.Children[1];
        ((TextBlock)info.Children[0]).Text = name;
        ((TextBlock)info.Children[1]).Text = FmtSize(Convert.ToInt64(d["bytes"])) + " · 更新于 " + FmtTime(Convert.ToInt64(d["ts"])) + " · 可搜索增删改";
        // name is a per-iteration local, so each row's edit, backup and export buttons act on
        // their own dictionary.
        var edit = MkBtn("编辑", "BtnMini", delegate { OpenDictEditor(name); }); actions.Children.Add(edit);
        var backup = MkBtn("备份", "BtnMini", async delegate { await DictBackupAction(name); });
        backup.Margin = new Thickness(6, 0, 0, 0); actions.Children.Add(backup);
        var export = MkBtn("导出", "BtnMini", delegate { DictExportAction(name); }); export.Margin = new Thickness(6, 0, 0, 0); actions.Children.Add(export);
        DictListPanel.Children.Add(row);
      }
      if (ImportTarget.Items.Count > 0) ImportTarget.SelectedIndex = 0;
    }

    /// <summary>
    /// A blank row template. g.Children[0] is the info panel holding a title TextBlock and a detail
    /// TextBlock, in that order, and g.Children[1] is the actions panel. RenderDicts and
    /// RenderSnaps fill the row by these indexes, so reordering the children breaks both.
    /// </summary>
    Border DictRow() {
      var row = new Border { Background = Theme.Br("Surface2"), BorderBrush = Theme.Br("Border"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
        Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 6) };
      var g = new Grid();
      g.ColumnDefinitions.Add(new ColumnDefinition()); g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
      info.Children.Add(T("", 13, "Text", FontWeights.SemiBold)); info.Children.Add(T("", 12, "Muted", FontWeights.Normal));
      Grid.SetColumn(info, 0); g.Children.Add(info);
      var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
      Grid.SetColumn(actions, 1); g.Children.Add(actions);
      row.Child = g;
      return row;
    }

    /// <summary>
    /// Shows at most 12 snapshots in the order given. n++ &gt;= 12 breaks on the thirteenth, so 20
    /// snapshots draw the first 12. The empty note still depends on the full count.
    /// </summary>
    void RenderSnaps(List<Dictionary<string, object>> snaps) {
      SnapListPanel.Children.Clear();
      SnapEmpty.Visibility = snaps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
      int n = 0;
      foreach (var s in snaps) {
        if (n++ >= 12) break;
        string file = Convert.ToString(s["file"]), name = Convert.ToString(s["name"]);
        long ts = Convert.ToInt64(s["ts"]);
        var row = DictRow(); var g = (Grid)row.Child; var info = (StackPanel)g.Children[0]; var actions = (StackPanel)g.Children[1];
        ((TextBlock)info.Children[0]).Text = name; ((TextBlock)info.Children[1]).Text = FmtTime(ts) + " · " + FmtSize(Convert.ToInt64(s["bytes"]));
        // Per-snapshot copies captured by the restore and delete handlers.
        string sf = file; long sts = ts;
        var restore = MkBtn("恢复", "BtnMini", async delegate { await DictRestoreAction(sf, sts); });
        actions.Children.Add(restore);
        var del = MkBtn("删除", "BtnMini", async delegate { await DictDeleteSnapshotAction(sf, sts); });
        del.Margin = new Thickness(6, 0, 0, 0); actions.Children.Add(del);
        SnapListPanel.Children.Add(row);
      }
    }

    /// <summary>
    /// Blocks until the editor closes, then reloads the list only when the editor reports that it
    /// saved.
    /// </summary>
    void OpenDictEditor(string name) {
      var win = new DictEditorWindow(Win, name);
      win.ShowDialog();
      if (win.Saved) { DictLoaded = false; LoadDict(); }
    }
  }
}
