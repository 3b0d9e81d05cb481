/*
 * Builds every WPF style, control template and theme brush the views use, entirely in code, and
 * switches them between a light and a dark tone. Init fills a name-to-brush map from parallel
 * colour tables, builds the styles into Res, merges Res into the application resources and
 * publishes the brushes there. Styles reach colours through DynamicResource references, so when
 * Apply recolours the map and republishes the brushes, styled controls update without being
 * rebuilt. Init must run once, with Application.Current set, before Apply, B or Br. SystemDark
 * only reads the Windows app theme setting and changes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace CalnoZa
{
    // Web-inspired theming: subtle scrollbars, recessed inputs, accent focus ring,
    // orange-glow primary, switch toggles, soft icon chips. All styles live in one
    // code-built resource dictionary so brushes can switch tone without rebuilding the views.
    internal static class Theme
    {
        /// <summary>
        /// Holds every named style ("Btn", "Input", "Pwd", "Combo", "Toggle", "UniScroll" and so
        /// on); once merged, these keys resolve from any element in the application.
        /// </summary>
        public static readonly ResourceDictionary Res = new ResourceDictionary();
        /// <summary>
        /// Each tone key maps to a single brush object that lives for the whole run; Apply changes
        /// that object's Color rather than replacing it.
        /// </summary>
        private static readonly Dictionary<string, SolidColorBrush> BrushMap =
            new Dictionary<string, SolidColorBrush>();
        /// <summary>
        /// Reflects the last Apply call; Init leaves it false, which matches the light colours Init
        /// loads.
        /// </summary>
        public static bool Dark;

        /// <summary>
        /// Default XAML presentation namespace; XamlReader.Parse needs it on the root element of
        /// each parsed template, or the element names cannot be resolved.
        /// </summary>
        private const string XamlNs = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"";

        /// <summary>
        /// LightColors, DarkColors and Keys are parallel arrays: index i of each colour table is
        /// the colour for Keys[i]. For example, Keys[7] "Accent" takes LightColors[7] or
        /// DarkColors[7]. All three hold 14 entries, and any added key needs an entry in both
        /// colour tables.
        /// </summary>
        private static readonly string[] LightColors = {
            "#f7f5f3", "#ffffff", "#fcfbfa", "#f3f0ee", "#2f2924", "#9c918a", "#eae6e3", "#eb6325", "#d5541b",
            "#fff2ea", "#2e9e5b", "#e9f7ef", "#d64545", "#fdeeec" };
        private static readonly string[] DarkColors = {
            "#241c17", "#30241f", "#382b24", "#44362f", "#efe9e6", "#8e827a", "#50413a", "#f6823b", "#faa560",
            "#46301f", "#5cc98a", "#263a2c", "#f08a8a", "#46292a" };
        /// <summary>
        /// "Scrim" is deliberately absent; it is built from ARGB values in Init and Apply instead.
        /// </summary>
        private static readonly string[] Keys = {
            "Bg", "Surface", "Surface2", "Surface3", "Text", "Muted", "Border", "Accent", "AccentStrong",
            "AccentSoft", "Ok", "OkSoft", "Err", "ErrSoft" };

        /// <summary>
        /// Returns the live map brush, which Apply recolours in place; an unknown key or a call
        /// before Init throws KeyNotFoundException.
        /// </summary>
        public static SolidColorBrush B(string key) { return BrushMap[key]; }
        /// <summary>
        /// The same brush as B, typed as Brush for properties that take the base type.
        /// </summary>
        public static Brush Br(string key) { return BrushMap[key]; }

        /// <summary>
        /// Loads the light colours and builds styles before merging Res. SyncResources must come
        /// last, because it needs a fully populated map.
        /// </summary>
        public static void Init()
        {
            for (int i = 0; i < Keys.Length; i++)
                BrushMap[Keys[i]] = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(LightColors[i]));
            // Scrim takes its colour directly from alpha and RGB components instead of a hex
            // string, so it has its own line here and in Apply.
            BrushMap["Scrim"] = new SolidColorBrush(Color.FromArgb(0x70, 36, 26, 20));
            BuildStyles();
            Application.Current.Resources.MergedDictionaries.Add(Res);
            SyncResources();
        }

        // Copy the current colors into the application resources as fresh brushes
        // so DynamicResource lookups pick up the active tone.
        private static void SyncResources()
        {
            // Includes Scrim, since it iterates the whole map rather than Keys.
            foreach (KeyValuePair<string, SolidColorBrush> kv in BrushMap)
                Application.Current.Resources[kv.Key] =
                    new SolidColorBrush(kv.Value.Color);
        }

        // Update brush colors in place so code holding these brushes sees the
        // new tone without rebuilding the UI.
        public static void Apply(bool dark)
        {
            // The flag is set before the colours change, so it already shows the new tone while
            // the update runs.
            Dark = dark;
            string[] src = dark ? DarkColors : LightColors;
            for (int i = 0; i < Keys.Length; i++)
                BrushMap[Keys[i]].Color = (Color)ColorConverter.ConvertFromString(src[i]);
            // The dark value differs from the light one in both alpha and RGB; the light branch
            // repeats Init's value exactly.
            BrushMap["Scrim"].Color = dark
                ? Color.FromArgb(0x99, 10, 6, 4)
                : Color.FromArgb(0x70, 36, 26, 20);
            // Without this step, only code holding map brushes would change tone; controls styled
            // through DynamicResource would keep the old colours.
            SyncResources();
        }

        /// <summary>
        /// Returns true only when the registry value reads as 0. Any exception, including an
        /// unconvertible value, falls back to false, meaning light.
        /// </summary>
        public static bool SystemDark()
        {
            try
            {
                // The third argument is the result when the value name is absent under the key,
                // and 1 makes that case read as light.
                object v = Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "AppsUseLightTheme", 1);
                return Convert.ToInt32(v) == 0;
            }
            catch { return false; }
        }

        // --- helpers ---
        private static Style S(Type t, string key)
        {
            Style s = new Style(t);
            // A null key produces an unregistered style, usable only through BasedOn or direct
            // assignment.
            if (key != null) Res[key] = s;
            return s;
        }
        /// <summary>
        /// Stores a fixed value, which does not change when the tone switches.
        /// </summary>
        private static Setter Set(DependencyProperty p, object v) { return new Setter(p, v); }
        private static Setter ResSet(DependencyProperty p, string key)
        {
            // The setter holds a resource reference instead of a brush, so every lookup resolves
            // the brush SyncResources most recently stored under that key.
            return new Setter(p, new DynamicResourceExtension(key));
        }

        /// <summary>
        /// Called once from Init. Derived styles name their base through BasedOn, so a base style
        /// must be built before any style derived from it.
        /// </summary>
        private static void BuildStyles()
        {
            // --- Button (secondary) ---
            Style btn = S(typeof(Button), "Btn");
            // Padding appears as the ContentPresenter's margin inside ButtonTemplate, so it sets
            // the gap between the border and the content.
            btn.Setters.Add(Set(Control.PaddingProperty, new Thickness(18, 9, 18, 9)));
            btn.Setters.Add(Set(Control.FontSizeProperty, 14.0));
            btn.Setters.Add(Set(FrameworkElement.CursorProperty, Cursors.Hand));
            btn.Setters.Add(ResSet(Control.ForegroundProperty, "Text"));
            btn.Setters.Add(ResSet(Control.BackgroundProperty, "Surface2"));
            btn.Setters.Add(ResSet(Control.BorderBrushProperty, "Border"));
            btn.Setters.Add(Set(Control.BorderThicknessProperty, new Thickness(1)));
            // Radius 10 rounds the Border's corners; the template binds its Background,
            // BorderBrush and BorderThickness to the setters above.
            btn.Setters.Add(Set(Control.TemplateProperty, ButtonTemplate(10)));
            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(ResSet(Control.BorderBrushProperty, "Muted"));
            btn.Triggers.Add(hover);
            // Disabled buttons keep their colours and are only drawn at half opacity.
            Trigger dis = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            dis.Setters.Add(Set(UIElement.OpacityProperty, 0.5));
            btn.Triggers.Add(dis);
            // Shifts the whole button 1 pixel down while pressed, which gives a press effect
            // without changing any colours.
            Trigger press = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            press.Setters.Add(Set(UIElement.RenderTransformProperty, new TranslateTransform(0, 1)));
            btn.Triggers.Add(press);

            // primary — solid accent fill with a soft orange glow
            Style pri = S(typeof(Button), "BtnPrimary");
            // Inherits all of btn's setters and triggers, including the hover, disabled and press
            // triggers, and overrides only what is listed below.
            pri.BasedOn = btn;
            pri.Setters.Add(Set(Control.ForegroundProperty, Brushes.White));
            pri.Setters.Add(ResSet(Control.BackgroundProperty, "Accent"));
            pri.Setters.Add(ResSet(Control.BorderBrushProperty, "Accent"));
            pri.Setters.Add(Set(Control.FontWeightProperty, FontWeights.SemiBold));
            // The shadow colour is a fixed literal instead of a resource, so it stays the same
            // when Apply switches tone.
            pri.Setters.Add(Set(UIElement.EffectProperty, new DropShadowEffect
            {
                Color = (Color)ColorConverter.ConvertFromString("#eb6325"),
                BlurRadius = 10, ShadowDepth = 2, Opacity = 0.28
            }));
            Trigger pHover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            pHover.Setters.Add(ResSet(Control.BackgroundProperty, "AccentStrong"));
            pHover.Setters.Add(ResSet(Control.BorderBrushProperty, "AccentStrong"));
            pri.Triggers.Add(pHover);

            // ghost — transparent fill
            Style ghost = S(typeof(Button), "BtnGhost");
            ghost.BasedOn = btn;
            // The only override, so ghost buttons keep btn's border, padding, hover and press
            // behaviour.
            ghost.Setters.Add(Set(Control.BackgroundProperty, Brushes.Transparent));

            // mini — smaller ghost button
            Style mini = S(typeof(Button), "BtnMini");
            // Chains btn → ghost → mini, so mini is transparent too and only shrinks padding and
            // font.
            mini.BasedOn = ghost;
            mini.Setters.Add(Set(Control.PaddingProperty, new Thickness(12, 4, 12, 4)));
            mini.Setters.Add(Set(Control.FontSizeProperty, 12.0));

            // icon chip — 26x26 rounded button of glyphs
            Style icon = S(typeof(Button), "BtnIcon");
            icon.BasedOn = btn;
            icon.Setters.Add(Set(Control.PaddingProperty, new Thickness(0)));
            // Width and height are fixed at 26 and padding is zero, so the glyph is centred only
            // through the content alignment the template binds.
            icon.Setters.Add(Set(FrameworkElement.WidthProperty, 26.0));
            icon.Setters.Add(Set(FrameworkElement.HeightProperty, 26.0));
            icon.Setters.Add(Set(Control.FontSizeProperty, 12.0));
            icon.Setters.Add(ResSet(Control.ForegroundProperty, "Muted"));
            icon.Setters.Add(ResSet(Control.BackgroundProperty, "Surface"));

            // link — plain text button
            Style link = S(typeof(Button), "BtnLink");
            // Not based on btn, so it has none of btn's disabled or press triggers.
            link.Setters.Add(Set(FrameworkElement.CursorProperty, Cursors.Hand));
            link.Setters.Add(Set(Control.FontSizeProperty, 13.0));
            link.Setters.Add(ResSet(Control.ForegroundProperty, "Accent"));
            link.Setters.Add(Set(Control.BackgroundProperty, Brushes.Transparent));
            link.Setters.Add(Set(Control.BorderThicknessProperty, new Thickness(0)));
            link.Setters.Add(Set(Control.PaddingProperty, new Thickness(0)));
            // Radius 0 and zero border thickness leave only the text visible.
            link.Setters.Add(Set(Control.TemplateProperty, ButtonTemplate(0)));
            Trigger linkHover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // Same effect as ResSet, written out directly.
            linkHover.Setters.Add(Set(Control.ForegroundProperty, new DynamicResourceExtension("AccentStrong")));
            // TextDecorations does not inherit into the presented text, so hover swaps in a
            // template whose TextBlock carries the underline.
            linkHover.Setters.Add(Set(ContentControl.ContentTemplateProperty, XamlReader.Parse(
                "<DataTemplate " + XamlNs + "><TextBlock Text=\"{Binding}\" TextDecorations=\"Underline\"/></DataTemplate>")));
            // The underline template binds TextBlock.Text to Content, so it suits string content;
            // the template reverts when the mouse leaves.
            link.Triggers.Add(linkHover);

            // --- TextBox (recessed, web-like) ---
            Style input = S(typeof(TextBox), "Input");
            input.Setters.Add(Set(Control.PaddingProperty, new Thickness(12, 9, 12, 9)));
            input.Setters.Add(Set(Control.FontSizeProperty, 14.0));
            input.Setters.Add(ResSet(Control.ForegroundProperty, "Text"));
            input.Setters.Add(ResSet(Control.BackgroundProperty, "Surface2"));
            input.Setters.Add(ResSet(Control.BorderBrushProperty, "Border"));
            input.Setters.Add(Set(Control.BorderThicknessProperty, new Thickness(1)));
            // CaretBrush belongs to TextBoxBase; PasswordBox shares it, so CloneFor keeps it.
            input.Setters.Add(ResSet(TextBoxBase.CaretBrushProperty, "Accent"));
            // The content host inside this template is where the TextBox displays and edits its
            // text.
            input.Setters.Add(Set(Control.TemplateProperty, InputTemplate()));
            // IsKeyboardFocusWithin is owned by UIElement, so CloneFor keeps this trigger for
            // PasswordBox as well.
            Trigger focus = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
            focus.Setters.Add(ResSet(Control.BorderBrushProperty, "Accent"));
            input.Triggers.Add(focus);

            // The PasswordBox style keeps the padding, colours, caret colour, border, template and
            // focus trigger.
            Res["Pwd"] = CloneFor(input, typeof(PasswordBox));

            // --- ComboBox ---
            Style combo = S(typeof(ComboBox), "Combo");
            // ComboTemplate places the selected content at a fixed margin and does not bind to
            // Padding, so this value does not move the displayed text.
            combo.Setters.Add(Set(Control.PaddingProperty, new Thickness(12, 9, 12, 9)));
            combo.Setters.Add(Set(Control.FontSizeProperty, 14.0));
            combo.Setters.Add(ResSet(Control.ForegroundProperty, "Text"));
            combo.Setters.Add(ResSet(Control.BackgroundProperty, "Surface2"));
            combo.Setters.Add(ResSet(Control.BorderBrushProperty, "Border"));
            combo.Setters.Add(Set(Control.BorderThicknessProperty, new Thickness(1)));
            combo.Setters.Add(Set(Control.TemplateProperty, ComboTemplate()));

            // Registered under a key instead of as an implicit style, so a ComboBox picks it up
            // only through an explicit ItemContainerStyle reference.
            Res["ComboItem"] = ComboItemStyle();

            // --- CheckBox as a switch ---
            Res["Toggle"] = ToggleStyle();

            // --- Segmented buttons ---
            Style seg = S(typeof(Button), "Seg");
            // Seg has no triggers, so hover or selected looks must come from elsewhere.
            seg.Setters.Add(Set(Control.PaddingProperty, new Thickness(18, 8, 18, 8)));
            seg.Setters.Add(Set(Control.FontSizeProperty, 13.0));
            seg.Setters.Add(Set(Control.BorderThicknessProperty, new Thickness(0)));
            seg.Setters.Add(Set(Control.BackgroundProperty, Brushes.Transparent));
            seg.Setters.Add(ResSet(Control.ForegroundProperty, "Muted"));
            seg.Setters.Add(Set(FrameworkElement.CursorProperty, Cursors.Hand));
            seg.Setters.Add(Set(Control.TemplateProperty, ButtonTemplate(0)));

            // --- ScrollViewer + subtle pill scrollbar ---
            Res["ScrollThumb"] = ScrollThumbStyle();
            // The ScrollBar template refers to "ScrollThumb" by DynamicResource, and UniScroll's
            // template refers to "UniScrollBar", so these key strings must match the parsed XAML.
            Res["UniScrollBar"] = ScrollBarStyle();
            Style sv = S(typeof(ScrollViewer), "UniScroll");
            // Horizontal scrolling is Disabled, which matches ScrollViewerTemplate having only a
            // vertical bar.
            sv.Setters.Add(Set(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto));
            sv.Setters.Add(Set(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled));
            sv.Setters.Add(Set(Control.TemplateProperty, ScrollViewerTemplate()));

            // --- Nav item (sidebar navigation) ---
            Style nav = S(typeof(Button), "Nav");
            nav.Setters.Add(Set(Control.PaddingProperty, new Thickness(12, 10, 12, 10)));
            nav.Setters.Add(Set(Control.FontSizeProperty, 14.0));
            nav.Setters.Add(Set(Control.BorderThicknessProperty, new Thickness(0)));
            nav.Setters.Add(Set(Control.BackgroundProperty, Brushes.Transparent));
            nav.Setters.Add(ResSet(Control.ForegroundProperty, "Muted"));
            nav.Setters.Add(Set(FrameworkElement.CursorProperty, Cursors.Hand));
            // Left alignment reaches the ContentPresenter through ButtonTemplate's template
            // binding, so sidebar labels line up on the left edge.
            nav.Setters.Add(Set(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
            nav.Setters.Add(Set(Control.TemplateProperty, ButtonTemplate(10)));
            // Nav items have no background until hovered, when they take Surface2 and the full
            // Text colour in place of Muted.
            Trigger navHover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            navHover.Setters.Add(ResSet(Control.BackgroundProperty, "Surface2"));
            navHover.Setters.Add(ResSet(Control.ForegroundProperty, "Text"));
            nav.Triggers.Add(navHover);
        }

        // Reuse a style's setters/triggers for another type (PasswordBox etc.)
        private static Style CloneFor(Style src, Type t)
        {
            // Only plain Setters and Triggers are copied; other setter or trigger kinds and the
            // source's BasedOn are dropped. The copy is not registered in Res; the caller stores
            // it.
            Style s = new Style(t);
            foreach (SetterBase sb in src.Setters)
            {
                // DependencyPropertyDescriptor.FromProperty returns null when the property does
                // not apply to the target type, so such a setter is skipped instead of throwing
                // when the style is used.
                Setter se = sb as Setter;
                // A setter is kept only if the target type has its property, directly or through an
                // owner it was added to: Control.* properties and CaretBrush survive for PasswordBox.
                if (se != null && System.ComponentModel.DependencyPropertyDescriptor.FromProperty(se.Property, t) != null)
                    s.Setters.Add(new Setter(se.Property, se.Value));
            }
            foreach (TriggerBase tb in src.Triggers)
            {
                Trigger tr = tb as Trigger;
                // Triggers are kept only when the target type derives from the trigger property's
                // owner. UIElement.IsKeyboardFocusWithinProperty passes for PasswordBox, but a
                // property owned by TextBox would be dropped.
                if (tr != null && tr.Property.OwnerType.IsAssignableFrom(t))
                {
                    // Trigger setters are rebuilt from property and value only, so a TargetName on
                    // a source setter would not carry over.
                    Trigger ntr = new Trigger { Property = tr.Property, Value = tr.Value };
                    // Each trigger entry is cast to Setter, so a trigger holding any other setter
                    // kind would throw here.
                    foreach (Setter se in tr.Setters)
                        ntr.Setters.Add(new Setter(se.Property, se.Value));
                    s.Triggers.Add(ntr);
                }
            }
            // The result is not sealed; WPF seals a style when it is first used.
            return s;
        }

        // --- ControlTemplates (code-built visual trees) ---
        private static ControlTemplate ButtonTemplate(double radius)
        {
            // ContentPresenter picks up Content implicitly from the templated parent.
            ControlTemplate t = new ControlTemplate(typeof(ContentControl));
            // The Border is named "Bd", but no trigger in this template targets it.
            FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border));
            bd.Name = "Bd";
            // Template bindings tie the Border to the control's own Background, BorderBrush and
            // BorderThickness, so style setters and triggers drive the look.
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            // Snapping keeps the 1-pixel border sharp instead of blurred across two device pixels.
            bd.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty,
                new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
            // The control's Padding becomes the content margin; with Btn's 18,9,18,9 the content
            // sits 18 pixels in from each side and 9 from the top and bottom.
            cp.SetValue(FrameworkElement.MarginProperty,
                new TemplateBindingExtension(Control.PaddingProperty));
            // An underscore in string content marks the access key instead of being shown
            // literally.
            cp.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);

            bd.AppendChild(cp);
            t.VisualTree = bd;
            return t;
        }

        private static ControlTemplate InputTemplate()
        {
            // Targeting Control instead of TextBox lets the same template serve both TextBox and
            // PasswordBox, which both look for a part called PART_ContentHost.
            ControlTemplate t = new ControlTemplate(typeof(Control));
            FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            FrameworkElementFactory sv = new FrameworkElementFactory(typeof(ScrollViewer));
            // This exact name is the part TextBox and PasswordBox look for to host their editing
            // surface; with any other name the text does not appear.
            sv.Name = "PART_ContentHost";
            sv.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            // Hides the inner vertical scrollbar of the text host.
            sv.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            bd.AppendChild(sv);
            t.VisualTree = bd;
            return t;
        }

        /// <summary>
        /// The toggle, the selection presenter and the popup share one Grid cell, so later children
        /// draw over earlier ones.
        /// </summary>
        private static ControlTemplate ComboTemplate()
        {
            ControlTemplate t = new ControlTemplate(typeof(ComboBox));
            FrameworkElementFactory grid = new FrameworkElementFactory(typeof(Grid));

            // The toggle fills the whole cell, so a click anywhere on the combo box reaches it.
            FrameworkElementFactory toggle = new FrameworkElementFactory(typeof(ToggleButton));
            toggle.Name = "ToggleButton";
            // Keeping the toggle unfocusable leaves keyboard focus on the ComboBox itself.
            toggle.SetValue(UIElement.FocusableProperty, false);
            // Press mode opens the list on mouse down instead of on release.
            toggle.SetValue(System.Windows.Controls.Primitives.ButtonBase.ClickModeProperty, ClickMode.Press);
            // The two-way binding keeps the toggle's checked state and the ComboBox's
            // IsDropDownOpen in step in both directions.
            Binding b = new Binding("IsDropDownOpen");
            b.RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent);
            b.Mode = BindingMode.TwoWay;
            toggle.SetValue(ToggleButton.IsCheckedProperty, b);
            toggle.SetValue(Control.TemplateProperty, ComboToggleTemplate());
            grid.AppendChild(toggle);

            // Shows SelectionBoxItem through SelectionBoxItemTemplate, which is how the ComboBox
            // exposes the currently chosen item for display.
            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.ContentProperty,
                new TemplateBindingExtension(ComboBox.SelectionBoxItemProperty));
            cp.SetValue(ContentPresenter.ContentTemplateProperty,
                new TemplateBindingExtension(ComboBox.SelectionBoxItemTemplateProperty));
            // The 30-pixel right margin keeps the text clear of the arrow, which is 8 wide with a
            // 12-pixel right margin and so takes about 20 pixels.
            cp.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 9, 30, 9));
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Clicks on the text pass through to the toggle underneath.
            cp.SetValue(UIElement.IsHitTestVisibleProperty, false);
            grid.AppendChild(cp);

            // The ComboBox looks up its drop-down by the name PART_Popup.
            FrameworkElementFactory pop = new FrameworkElementFactory(typeof(Popup));
            pop.Name = "PART_Popup";
            // Transparency lets the rounded corners, the 4-pixel top margin and the drop shadow
            // render outside a plain rectangle.
            pop.SetValue(Popup.AllowsTransparencyProperty, true);
            // A one-way binding; opening and closing are driven through the toggle's two-way
            // binding.
            pop.SetValue(Popup.IsOpenProperty,
                new TemplateBindingExtension(ComboBox.IsDropDownOpenProperty));
            pop.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            pop.SetValue(Popup.PopupAnimationProperty, PopupAnimation.Fade);

            FrameworkElementFactory popBorder = new FrameworkElementFactory(typeof(Border));
            popBorder.SetValue(Border.BackgroundProperty, new DynamicResourceExtension("Surface"));
            popBorder.SetValue(Border.BorderBrushProperty, new DynamicResourceExtension("Border"));
            popBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            popBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            popBorder.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 0));
            // The drop-down is at least as wide as the combo box.
            popBorder.SetValue(FrameworkElement.MinWidthProperty,
                new TemplateBindingExtension(FrameworkElement.ActualWidthProperty));
            DropShadowEffect sh = new DropShadowEffect { Color = Colors.Black, BlurRadius = 16, ShadowDepth = 4, Opacity = 0.18 };
            popBorder.SetValue(UIElement.EffectProperty, sh);

            FrameworkElementFactory sv = new FrameworkElementFactory(typeof(ScrollViewer));
            // The list grows to 280 pixels tall, then scrolls.
            sv.SetValue(FrameworkElement.MaxHeightProperty, (double)280);
            sv.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            sv.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            FrameworkElementFactory ip = new FrameworkElementFactory(typeof(ItemsPresenter));
            ip.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
            sv.AppendChild(ip);
            popBorder.AppendChild(sv);

            pop.AppendChild(popBorder);
            grid.AppendChild(pop);

            t.VisualTree = grid;
            return t;
        }

        /// <summary>
        /// Provides the rounded box and arrow behind the combo box, and draws the focus ring for
        /// it.
        /// </summary>
        private static ControlTemplate ComboToggleTemplate()
        {
            ControlTemplate t = new ControlTemplate(typeof(ToggleButton));
            FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.BackgroundProperty, new DynamicResourceExtension("Surface2"));
            bd.SetValue(Border.BorderBrushProperty, new DynamicResourceExtension("Border"));
            bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));

            FrameworkElementFactory path = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            // An open chevron 8 wide and 4 tall, drawn with a stroke only.
            path.SetValue(System.Windows.Shapes.Path.DataProperty,
                Geometry.Parse("M0,0 L4,4 L8,0"));
            path.SetValue(System.Windows.Shapes.Shape.StrokeProperty, new DynamicResourceExtension("Muted"));
            path.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.6);
            path.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            path.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Sits at the right edge, 12 pixels in, which is inside the space ComboTemplate
            // reserves with its 30-pixel right margin.
            path.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0));
            bd.AppendChild(path);

            t.VisualTree = bd;

            // focus ring
            // The toggle is not focusable, so the ring follows keyboard focus in the ComboBox.
            DataTrigger ft = new DataTrigger { Binding = new Binding("IsKeyboardFocusWithin") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ComboBox), 1) }, Value = true };
            // Targets the Border through the name "Bd", which is assigned on the next line; the
            // name only has to be set before the template is first used.
            ft.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Accent"), "Bd"));
            bd.Name = "Bd";
            t.Triggers.Add(ft);
            return t;
        }

        /// <summary>
        /// ComboBoxItem is a ContentControl, so it can reuse ButtonTemplate, here with a radius of
        /// 7.
        /// </summary>
        private static Style ComboItemStyle()
        {
            Style s = new Style(typeof(ComboBoxItem));
            s.Setters.Add(Set(Control.PaddingProperty, new Thickness(10, 7, 10, 7)));
            s.Setters.Add(Set(Control.FontSizeProperty, 13.0));
            s.Setters.Add(ResSet(Control.ForegroundProperty, "Text"));
            s.Setters.Add(Set(Control.TemplateProperty, ButtonTemplate(7)));
            s.Setters.Add(Set(Control.BackgroundProperty, Brushes.Transparent));
            s.Setters.Add(Set(Control.BorderThicknessProperty, new Thickness(0)));

            // IsHighlighted covers both mouse hover and keyboard movement through the list, and
            // both show the soft accent.
            Trigger highlight = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
            highlight.Setters.Add(ResSet(Control.BackgroundProperty, "AccentSoft"));
            highlight.Setters.Add(ResSet(Control.ForegroundProperty, "Accent"));
            s.Triggers.Add(highlight);

            return s;
        }

        /// <summary>
        /// Restyles a CheckBox as a switch: a rounded track with a white knob that jumps between
        /// two positions, without animation.
        /// </summary>
        private static Style ToggleStyle()
        {
            Style s = new Style(typeof(CheckBox));
            s.Setters.Add(Set(FrameworkElement.CursorProperty, Cursors.Hand));
            s.Setters.Add(Set(Control.FontSizeProperty, 13.0));
            s.Setters.Add(ResSet(Control.ForegroundProperty, "Text"));
            s.Setters.Add(Set(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));

            // The template shows the track, then the CheckBox's content as a label 8 pixels to the
            // right.
            ControlTemplate t = new ControlTemplate(typeof(CheckBox));
            FrameworkElementFactory stack = new FrameworkElementFactory(typeof(StackPanel));
            stack.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            // switch track + knob
            FrameworkElementFactory track = new FrameworkElementFactory(typeof(Border));
            // A 36 by 20 track with radius 10, so its ends are fully round.
            track.Name = "Track";
            track.SetValue(FrameworkElement.WidthProperty, (double)36);
            track.SetValue(FrameworkElement.HeightProperty, (double)20);
            track.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            track.SetValue(Border.BackgroundProperty, new DynamicResourceExtension("Border"));
            track.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            FrameworkElementFactory knob = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
            knob.Name = "Knob";
            knob.SetValue(FrameworkElement.WidthProperty, (double)16);
            knob.SetValue(FrameworkElement.HeightProperty, (double)16);
            knob.SetValue(System.Windows.Shapes.Shape.FillProperty, Brushes.White);
            knob.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            // The 16-pixel knob is centred vertically in the 20-pixel track, leaving 2 pixels
            // above and below, and sits 2 pixels from the left edge.
            knob.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 0, 0));
            knob.SetValue(UIElement.EffectProperty,
                new DropShadowEffect { Color = Colors.Black, BlurRadius = 3, ShadowDepth = 1, Opacity = 0.25 });
            track.AppendChild(knob);
            stack.AppendChild(track);

            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            cp.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            stack.AppendChild(cp);

            t.VisualTree = stack;
            // Only a true IsChecked value matches, so a null (indeterminate) value looks the same
            // as unchecked.
            Trigger ct = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            ct.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Accent"), "Track"));
            // A left margin of 18 puts the knob's right edge at 18 + 16 = 34, leaving 2 pixels to
            // the track's 36-pixel right end.
            ct.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(18, 0, 0, 0), "Knob"));
            t.Triggers.Add(ct);

            // The template is attached last, after its trigger has been added.
            s.Setters.Add(new Setter(Control.TemplateProperty, t));
            return s;
        }

        private static Style ScrollThumbStyle()
        {
            Style s = new Style(typeof(System.Windows.Controls.Primitives.Thumb));
            s.Setters.Add(Set(UIElement.SnapsToDevicePixelsProperty, true));
            ControlTemplate t = new ControlTemplate(typeof(System.Windows.Controls.Primitives.Thumb));
            FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border));
            bd.Name = "Tb";
            // Within the 10-pixel bar, the 2-pixel margin on each side leaves a 6-pixel pill, and
            // radius 5 rounds its ends.
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
            bd.SetValue(Border.BackgroundProperty, new DynamicResourceExtension("Border"));
            bd.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
            t.VisualTree = bd;
            // Hovering the thumb recolours only the inner "Tb" border, to Accent.
            Trigger ht = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            ht.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Accent"), "Tb"));
            t.Triggers.Add(ht);
            s.Setters.Add(new Setter(Control.TemplateProperty, t));
            return s;
        }

        private static ControlTemplate ParseTemplate(string xaml)
        {
            // Malformed XAML throws during parsing, and a root element other than ControlTemplate
            // fails the cast.
            return (ControlTemplate)XamlReader.Parse(xaml);
        }

        /// <summary>
        /// The style covers both orientations: the base setters describe a vertical bar, and the
        /// Orientation trigger swaps in horizontal size and template.
        /// </summary>
        private static Style ScrollBarStyle()
        {
            Style s = new Style(typeof(ScrollBar));
            s.Setters.Add(Set(Control.BackgroundProperty, Brushes.Transparent));
            // A fixed 10-pixel width for vertical bars; the horizontal trigger resets it.
            s.Setters.Add(Set(FrameworkElement.WidthProperty, 10.0));
            s.Setters.Add(Set(FrameworkElement.MinWidthProperty, 10.0));
            // The track has only a thumb and no repeat buttons, so clicking the empty track does
            // not page through the content.
            s.Setters.Add(new Setter(Control.TemplateProperty, ParseTemplate(
                "<ControlTemplate TargetType=\"ScrollBar\" " + XamlNs + ">" +
                "<Grid Background=\"Transparent\">" +
                "<Track Name=\"PART_Track\" IsDirectionReversed=\"True\">" +
                "<Track.Thumb><Thumb Style=\"{DynamicResource ScrollThumb}\"/></Track.Thumb>" +
                "</Track></Grid></ControlTemplate>")));
            // IsDirectionReversed is omitted here, so the horizontal track keeps its default
            // direction, with the minimum at the left.
            Trigger h = new Trigger { Property = ScrollBar.OrientationProperty, Value = Orientation.Horizontal };
            h.Setters.Add(new Setter(Control.TemplateProperty, ParseTemplate(
                "<ControlTemplate TargetType=\"ScrollBar\" " + XamlNs + ">" +
                "<Grid Background=\"Transparent\">" +
                "<Track Name=\"PART_Track\">" +
                "<Track.Thumb><Thumb Style=\"{DynamicResource ScrollThumb}\"/></Track.Thumb>" +
                "</Track></Grid></ControlTemplate>")));
            h.Setters.Add(new Setter(FrameworkElement.HeightProperty, 10.0));
            // NaN means automatic width, undoing the fixed 10-pixel width set for vertical bars.
            h.Setters.Add(new Setter(FrameworkElement.WidthProperty, double.NaN));
            s.Triggers.Add(h);
            return s;
        }

        /// <summary>
        /// The vertical bar shares the Grid cell with the content presenter, so it overlays the
        /// content's right edge instead of taking its own column.
        /// </summary>
        private static ControlTemplate ScrollViewerTemplate()
        {
            // ComputedVerticalScrollBarVisibility, combined with UniScroll's Auto setting, hides
            // the bar whenever the content fits in the viewport.
            return ParseTemplate(
                "<ControlTemplate TargetType=\"ScrollViewer\" " + XamlNs + ">" +
                "<Grid>" +
                "<ScrollContentPresenter Margin=\"{TemplateBinding Padding}\" " +
                "CanContentScroll=\"{TemplateBinding CanContentScroll}\"/>" +
                "<ScrollBar Name=\"PART_VerticalScrollBar\" Orientation=\"Vertical\" " +
                "HorizontalAlignment=\"Right\" " +
                "Value=\"{TemplateBinding VerticalOffset}\" " +
                "Maximum=\"{TemplateBinding ScrollableHeight}\" " +
                "ViewportSize=\"{TemplateBinding ViewportHeight}\" " +
                "Visibility=\"{TemplateBinding ComputedVerticalScrollBarVisibility}\" " +
                "Style=\"{DynamicResource UniScrollBar}\"/>" +
                "</Grid></ControlTemplate>");
        }
    }
}
