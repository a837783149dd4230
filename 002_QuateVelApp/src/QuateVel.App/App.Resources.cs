/*
 * Builds the application's whole look in code. It creates a root resource dictionary that holds
 * four theme dictionaries (Light, Dark, BrownThemeVariant and AmberThemeVariant) plus a set of
 * value converters, then adds the Fluent base theme followed by the app's own control styles. The
 * styles never name a color per theme. Instead they reach brushes through DynamicResourceExtension
 * keys, and Avalonia resolves each key against the dictionary of the active theme variant, so
 * changing RequestedThemeVariant recolors the UI without touching any style. Light brushes are
 * built inline, while the other three variants call the nested ThemeBrushes factories. Avalonia
 * lets the later of two matching styles win, so the order in which styles are added is part of the
 * behavior.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
#nullable enable
namespace QuateVel.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Fills app.Resources and app.Styles in one pass. serviceProvider is only forwarded to the
        /// FluentTheme constructor. The dictionary is assigned before any style is added. Each
        /// style refers only to keys, so the brushes themselves are created on first lookup rather
        /// than in this method. Styles.Add appends, so a second call would replace Resources but
        /// stack a second copy of every style after the first.
        /// </summary>
        private static void PopulateResourcesAndStyles(IServiceProvider? serviceProvider, App app)
        {
            // An avares URI into the app's embedded assets. In this method it serves only as the
            // base for resolving the font family names in the Window style.
            var baseUri = new Uri("avares://QUATEVEL/App.axaml");
            // Light is the variant requested at startup, so keys resolve against lightTheme until
            // RequestedThemeVariant is set to Dark, BrownThemeVariant or AmberThemeVariant.
            app.RequestedThemeVariant = ThemeVariant.Light;

            // Root dictionary. Entries added to it directly, the converters, are shared by every
            // variant. Per-variant brushes live in its ThemeDictionaries, keyed by ThemeVariant.
            var resources = new ResourceDictionary();

            // Light palette. Each of the four theme dictionaries defines the same thirty keys in
            // the same order. A brush added for one variant needs a matching entry in the other
            // three, or styles using that key will find it only under some variants.
            var lightTheme = new ResourceDictionary();
            // AddDeferred stores a factory instead of a brush, so this gradient is constructed the
            // first time the key is looked up. Relative points (0,0) to (1,1) run the gradient
            // diagonally from the top-left to the bottom-right corner of whatever element it
            // fills, at any size. The first stop literal reappears in SurfaceHoverBrush and the
            // second as the first stop of SidebarBrush. These resources share colors only by
            // repeating the literals, so editing one does not update the others.
            lightTheme.AddDeferred("AppBackgroundBrush", _ => new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(4294177779u), 0),
                    new GradientStop(Color.FromUInt32(4293911788u), 1)
                }
            });
            // Color.FromUInt32 and the ImmutableSolidColorBrush uint constructor both read the
            // value as a packed ARGB number. These decimal literals and the hex literals in
            // ThemeBrushes therefore use the same encoding, written in a different notation.
            lightTheme.AddDeferred("TopBarBrush", _ => new ImmutableSolidColorBrush(4282462764u));
            // Radial highlight centered horizontally and 14% down from the top. Both radii are
            // relative to the element's bounds: 0.25 of its width by 0.72 of its height, a tall
            // narrow ellipse. Outside the ellipse the gradient pads with the last stop's color.
            lightTheme.AddDeferred("TopBarOverlayBrush", _ => new RadialGradientBrush
            {
                Center = new RelativePoint(0.5, 0.14, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.25, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.72, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(554022306u), 0),
                    new GradientStop(Color.FromUInt32(16777215u), 1)
                }
            });
            // SurfaceBrush and SurfaceMutedBrush are the backgrounds used below for panel cards,
            // secondary and calendar-day buttons, table shells and the theme toggle.
            lightTheme.AddDeferred("SurfaceBrush", _ => new ImmutableSolidColorBrush(4294309365u));
            lightTheme.AddDeferred("SurfaceMutedBrush", _ => new ImmutableSolidColorBrush(4294705390u));
            // Same literal as the first stop of AppBackgroundBrush.
            lightTheme.AddDeferred("SurfaceHoverBrush", _ => new ImmutableSolidColorBrush(4294177779u));
            // Runs in the same diagonal direction as AppBackgroundBrush and starts from that
            // brush's end color.
            lightTheme.AddDeferred("SidebarBrush", _ => new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(4293911788u), 0),
                    new GradientStop(Color.FromUInt32(4293583600u), 1)
                }
            });
            // SidebarCardBrush is the resting background of nav-button and quick-tool-button.
            // SidebarHoverBrush is the nav-button hover background.
            lightTheme.AddDeferred("SidebarCardBrush", _ => new ImmutableSolidColorBrush(4293977566u));
            lightTheme.AddDeferred("SidebarHoverBrush", _ => new ImmutableSolidColorBrush(4293648078u));
            lightTheme.AddDeferred("SidebarSelectedBrush", _ => new ImmutableSolidColorBrush(4293651170u));
            lightTheme.AddDeferred("SidebarSelectedBorderBrush", _ => new ImmutableSolidColorBrush(4282727360u));
            // The Primary family drives the default Button: PrimaryBrush at rest,
            // PrimaryHoverBrush under the pointer and PrimaryPressedBrush while pressed. The hover
            // and focus borders of text boxes and combo boxes reuse PrimaryHoverBrush and
            // PrimaryBrush. Selected nav buttons use PrimaryPressedBrush, and today's calendar
            // cell uses PrimarySoftBrush.
            lightTheme.AddDeferred("PrimaryBrush", _ => new ImmutableSolidColorBrush(4283071760u));
            lightTheme.AddDeferred("PrimaryHoverBrush", _ => new ImmutableSolidColorBrush(4282661446u));
            lightTheme.AddDeferred("PrimaryPressedBrush", _ => new ImmutableSolidColorBrush(4281804342u));
            lightTheme.AddDeferred("PrimarySoftBrush", _ => new ImmutableSolidColorBrush(4293647063u));
            lightTheme.AddDeferred("SecondaryBrush", _ => new ImmutableSolidColorBrush(4280941433u));
            // AccentBrush borders hovered and selected nav buttons, and hovered or today calendar
            // days.
            lightTheme.AddDeferred("AccentBrush", _ => new ImmutableSolidColorBrush(4294769920u));
            // BorderBrush is the resting border for inputs, cards and most button classes.
            // BorderStrongBrush borders selected calendar days.
            lightTheme.AddDeferred("BorderBrush", _ => new ImmutableSolidColorBrush(4292797138u));
            lightTheme.AddDeferred("BorderStrongBrush", _ => new ImmutableSolidColorBrush(4289570471u));
            // TextPrimaryBrush is the Window foreground and the explicit foreground of TextBlock,
            // TextBox, ComboBox and CheckBox. TextSecondaryBrush colors subtitles, section titles,
            // field labels, hints and table header text.
            lightTheme.AddDeferred("TextPrimaryBrush", _ => new ImmutableSolidColorBrush(4278598970u));
            lightTheme.AddDeferred("TextSecondaryBrush", _ => new ImmutableSolidColorBrush(4283525952u));
            // SidebarTextBrush is the resting text color of nav and quick-tool buttons.
            lightTheme.AddDeferred("SidebarTextBrush", _ => new ImmutableSolidColorBrush(4281607203u));
            lightTheme.AddDeferred("SidebarMutedTextBrush", _ => new ImmutableSolidColorBrush(4283257939u));
            // The danger-button style puts DangerSoftBrush behind DangerBrush text and border.
            lightTheme.AddDeferred("DangerBrush", _ => new ImmutableSolidColorBrush(4289126959u));
            lightTheme.AddDeferred("DangerSoftBrush", _ => new ImmutableSolidColorBrush(4294111214u));
            // SelectionBrush fills selected list items and selected calendar days.
            lightTheme.AddDeferred("SelectionBrush", _ => new ImmutableSolidColorBrush(4290701287u));
            lightTheme.AddDeferred("SelectionBorderBrush", _ => new ImmutableSolidColorBrush(4282325323u));
            // TableHeaderBrush backs the table-header-card Border style.
            lightTheme.AddDeferred("TableHeaderBrush", _ => new ImmutableSolidColorBrush(4292597480u));
            lightTheme.AddDeferred("TableRowBorderBrush", _ => new ImmutableSolidColorBrush(4290954769u));
            // InputBackgroundBrush is the resting background of text boxes and combo boxes.
            lightTheme.AddDeferred("InputBackgroundBrush", _ => new ImmutableSolidColorBrush(4294908404u));
            // Registering under ThemeVariant.Light makes this dictionary the one consulted while
            // the light variant is active.
            resources.ThemeDictionaries.Add(ThemeVariant.Light, lightTheme);

            // Dark palette, with the same keys as lightTheme. The lambda receives the service
            // provider that Avalonia passes to deferred factories. The ! operator only silences
            // the nullable warning and performs no null check.
            var darkTheme = new ResourceDictionary();
            // The dark background is one solid color rather than a gradient. Every ThemeBrushes
            // factory returns a solid brush, so the Dark, Brown and Amber variants have no
            // gradients anywhere.
            darkTheme.AddDeferred("AppBackgroundBrush", sp => ThemeBrushes.DarkAppBackgroundBrush(sp!));
            darkTheme.AddDeferred("TopBarBrush", sp => ThemeBrushes.DarkTopBarBrush(sp!));
            darkTheme.AddDeferred("TopBarOverlayBrush", sp => ThemeBrushes.DarkTopBarOverlayBrush(sp!));
            darkTheme.AddDeferred("SurfaceBrush", sp => ThemeBrushes.DarkSurfaceBrush(sp!));
            darkTheme.AddDeferred("SurfaceMutedBrush", sp => ThemeBrushes.DarkSurfaceMutedBrush(sp!));
            darkTheme.AddDeferred("SurfaceHoverBrush", sp => ThemeBrushes.DarkSurfaceHoverBrush(sp!));
            darkTheme.AddDeferred("SidebarBrush", sp => ThemeBrushes.DarkSidebarBrush(sp!));
            darkTheme.AddDeferred("SidebarCardBrush", sp => ThemeBrushes.DarkSidebarCardBrush(sp!));
            darkTheme.AddDeferred("SidebarHoverBrush", sp => ThemeBrushes.DarkSidebarHoverBrush(sp!));
            darkTheme.AddDeferred("SidebarSelectedBrush", sp => ThemeBrushes.DarkSidebarSelectedBrush(sp!));
            darkTheme.AddDeferred("SidebarSelectedBorderBrush", sp => ThemeBrushes.DarkSidebarSelectedBorderBrush(sp!));
            darkTheme.AddDeferred("PrimaryBrush", sp => ThemeBrushes.DarkPrimaryBrush(sp!));
            darkTheme.AddDeferred("PrimaryHoverBrush", sp => ThemeBrushes.DarkPrimaryHoverBrush(sp!));
            darkTheme.AddDeferred("PrimaryPressedBrush", sp => ThemeBrushes.DarkPrimaryPressedBrush(sp!));
            darkTheme.AddDeferred("PrimarySoftBrush", sp => ThemeBrushes.DarkPrimarySoftBrush(sp!));
            darkTheme.AddDeferred("SecondaryBrush", sp => ThemeBrushes.DarkSecondaryBrush(sp!));
            darkTheme.AddDeferred("AccentBrush", sp => ThemeBrushes.DarkAccentBrush(sp!));
            darkTheme.AddDeferred("BorderBrush", sp => ThemeBrushes.DarkBorderBrush(sp!));
            darkTheme.AddDeferred("BorderStrongBrush", sp => ThemeBrushes.DarkBorderStrongBrush(sp!));
            darkTheme.AddDeferred("TextPrimaryBrush", sp => ThemeBrushes.DarkTextPrimaryBrush(sp!));
            darkTheme.AddDeferred("TextSecondaryBrush", sp => ThemeBrushes.DarkTextSecondaryBrush(sp!));
            darkTheme.AddDeferred("SidebarTextBrush", sp => ThemeBrushes.DarkSidebarTextBrush(sp!));
            darkTheme.AddDeferred("SidebarMutedTextBrush", sp => ThemeBrushes.DarkSidebarMutedTextBrush(sp!));
            darkTheme.AddDeferred("DangerBrush", sp => ThemeBrushes.DarkDangerBrush(sp!));
            darkTheme.AddDeferred("DangerSoftBrush", sp => ThemeBrushes.DarkDangerSoftBrush(sp!));
            darkTheme.AddDeferred("SelectionBrush", sp => ThemeBrushes.DarkSelectionBrush(sp!));
            darkTheme.AddDeferred("SelectionBorderBrush", sp => ThemeBrushes.DarkSelectionBorderBrush(sp!));
            darkTheme.AddDeferred("TableHeaderBrush", sp => ThemeBrushes.DarkTableHeaderBrush(sp!));
            darkTheme.AddDeferred("TableRowBorderBrush", sp => ThemeBrushes.DarkTableRowBorderBrush(sp!));
            darkTheme.AddDeferred("InputBackgroundBrush", sp => ThemeBrushes.DarkInputBackgroundBrush(sp!));
            // Keyed by the built-in ThemeVariant.Dark, the same variant the Fluent theme uses for
            // its own dark control palette.
            resources.ThemeDictionaries.Add(ThemeVariant.Dark, darkTheme);

            // Brown palette, built the same way as the dark one from ThemeBrushes factories.
            var brownTheme = new ResourceDictionary();
            brownTheme.AddDeferred("AppBackgroundBrush", sp => ThemeBrushes.BrownAppBackgroundBrush(sp!));
            brownTheme.AddDeferred("TopBarBrush", sp => ThemeBrushes.BrownTopBarBrush(sp!));
            brownTheme.AddDeferred("TopBarOverlayBrush", sp => ThemeBrushes.BrownTopBarOverlayBrush(sp!));
            brownTheme.AddDeferred("SurfaceBrush", sp => ThemeBrushes.BrownSurfaceBrush(sp!));
            brownTheme.AddDeferred("SurfaceMutedBrush", sp => ThemeBrushes.BrownSurfaceMutedBrush(sp!));
            brownTheme.AddDeferred("SurfaceHoverBrush", sp => ThemeBrushes.BrownSurfaceHoverBrush(sp!));
            brownTheme.AddDeferred("SidebarBrush", sp => ThemeBrushes.BrownSidebarBrush(sp!));
            brownTheme.AddDeferred("SidebarCardBrush", sp => ThemeBrushes.BrownSidebarCardBrush(sp!));
            brownTheme.AddDeferred("SidebarHoverBrush", sp => ThemeBrushes.BrownSidebarHoverBrush(sp!));
            brownTheme.AddDeferred("SidebarSelectedBrush", sp => ThemeBrushes.BrownSidebarSelectedBrush(sp!));
            brownTheme.AddDeferred("SidebarSelectedBorderBrush", sp => ThemeBrushes.BrownSidebarSelectedBorderBrush(sp!));
            brownTheme.AddDeferred("PrimaryBrush", sp => ThemeBrushes.BrownPrimaryBrush(sp!));
            brownTheme.AddDeferred("PrimaryHoverBrush", sp => ThemeBrushes.BrownPrimaryHoverBrush(sp!));
            brownTheme.AddDeferred("PrimaryPressedBrush", sp => ThemeBrushes.BrownPrimaryPressedBrush(sp!));
            brownTheme.AddDeferred("PrimarySoftBrush", sp => ThemeBrushes.BrownPrimarySoftBrush(sp!));
            brownTheme.AddDeferred("SecondaryBrush", sp => ThemeBrushes.BrownSecondaryBrush(sp!));
            brownTheme.AddDeferred("AccentBrush", sp => ThemeBrushes.BrownAccentBrush(sp!));
            brownTheme.AddDeferred("BorderBrush", sp => ThemeBrushes.BrownBorderBrush(sp!));
            brownTheme.AddDeferred("BorderStrongBrush", sp => ThemeBrushes.BrownBorderStrongBrush(sp!));
            brownTheme.AddDeferred("TextPrimaryBrush", sp => ThemeBrushes.BrownTextPrimaryBrush(sp!));
            brownTheme.AddDeferred("TextSecondaryBrush", sp => ThemeBrushes.BrownTextSecondaryBrush(sp!));
            brownTheme.AddDeferred("SidebarTextBrush", sp => ThemeBrushes.BrownSidebarTextBrush(sp!));
            brownTheme.AddDeferred("SidebarMutedTextBrush", sp => ThemeBrushes.BrownSidebarMutedTextBrush(sp!));
            brownTheme.AddDeferred("DangerBrush", sp => ThemeBrushes.BrownDangerBrush(sp!));
            brownTheme.AddDeferred("DangerSoftBrush", sp => ThemeBrushes.BrownDangerSoftBrush(sp!));
            brownTheme.AddDeferred("SelectionBrush", sp => ThemeBrushes.BrownSelectionBrush(sp!));
            brownTheme.AddDeferred("SelectionBorderBrush", sp => ThemeBrushes.BrownSelectionBorderBrush(sp!));
            brownTheme.AddDeferred("TableHeaderBrush", sp => ThemeBrushes.BrownTableHeaderBrush(sp!));
            brownTheme.AddDeferred("TableRowBorderBrush", sp => ThemeBrushes.BrownTableRowBorderBrush(sp!));
            brownTheme.AddDeferred("InputBackgroundBrush", sp => ThemeBrushes.BrownInputBackgroundBrush(sp!));
            // This dictionary is chosen only while the requested variant equals BrownThemeVariant.
            resources.ThemeDictionaries.Add(BrownThemeVariant, brownTheme);

            // Amber palette, following the same pattern.
            var amberTheme = new ResourceDictionary();
            amberTheme.AddDeferred("AppBackgroundBrush", sp => ThemeBrushes.AmberAppBackgroundBrush(sp!));
            amberTheme.AddDeferred("TopBarBrush", sp => ThemeBrushes.AmberTopBarBrush(sp!));
            amberTheme.AddDeferred("TopBarOverlayBrush", sp => ThemeBrushes.AmberTopBarOverlayBrush(sp!));
            amberTheme.AddDeferred("SurfaceBrush", sp => ThemeBrushes.AmberSurfaceBrush(sp!));
            amberTheme.AddDeferred("SurfaceMutedBrush", sp => ThemeBrushes.AmberSurfaceMutedBrush(sp!));
            amberTheme.AddDeferred("SurfaceHoverBrush", sp => ThemeBrushes.AmberSurfaceHoverBrush(sp!));
            amberTheme.AddDeferred("SidebarBrush", sp => ThemeBrushes.AmberSidebarBrush(sp!));
            amberTheme.AddDeferred("SidebarCardBrush", sp => ThemeBrushes.AmberSidebarCardBrush(sp!));
            amberTheme.AddDeferred("SidebarHoverBrush", sp => ThemeBrushes.AmberSidebarHoverBrush(sp!));
            amberTheme.AddDeferred("SidebarSelectedBrush", sp => ThemeBrushes.AmberSidebarSelectedBrush(sp!));
            amberTheme.AddDeferred("SidebarSelectedBorderBrush", sp => ThemeBrushes.AmberSidebarSelectedBorderBrush(sp!));
            amberTheme.AddDeferred("PrimaryBrush", sp => ThemeBrushes.AmberPrimaryBrush(sp!));
            amberTheme.AddDeferred("PrimaryHoverBrush", sp => ThemeBrushes.AmberPrimaryHoverBrush(sp!));
            amberTheme.AddDeferred("PrimaryPressedBrush", sp => ThemeBrushes.AmberPrimaryPressedBrush(sp!));
            amberTheme.AddDeferred("PrimarySoftBrush", sp => ThemeBrushes.AmberPrimarySoftBrush(sp!));
            amberTheme.AddDeferred("SecondaryBrush", sp => ThemeBrushes.AmberSecondaryBrush(sp!));
            amberTheme.AddDeferred("AccentBrush", sp => ThemeBrushes.AmberAccentBrush(sp!));
            amberTheme.AddDeferred("BorderBrush", sp => ThemeBrushes.AmberBorderBrush(sp!));
            amberTheme.AddDeferred("BorderStrongBrush", sp => ThemeBrushes.AmberBorderStrongBrush(sp!));
            amberTheme.AddDeferred("TextPrimaryBrush", sp => ThemeBrushes.AmberTextPrimaryBrush(sp!));
            amberTheme.AddDeferred("TextSecondaryBrush", sp => ThemeBrushes.AmberTextSecondaryBrush(sp!));
            amberTheme.AddDeferred("SidebarTextBrush", sp => ThemeBrushes.AmberSidebarTextBrush(sp!));
            amberTheme.AddDeferred("SidebarMutedTextBrush", sp => ThemeBrushes.AmberSidebarMutedTextBrush(sp!));
            amberTheme.AddDeferred("DangerBrush", sp => ThemeBrushes.AmberDangerBrush(sp!));
            amberTheme.AddDeferred("DangerSoftBrush", sp => ThemeBrushes.AmberDangerSoftBrush(sp!));
            amberTheme.AddDeferred("SelectionBrush", sp => ThemeBrushes.AmberSelectionBrush(sp!));
            amberTheme.AddDeferred("SelectionBorderBrush", sp => ThemeBrushes.AmberSelectionBorderBrush(sp!));
            amberTheme.AddDeferred("TableHeaderBrush", sp => ThemeBrushes.AmberTableHeaderBrush(sp!));
            amberTheme.AddDeferred("TableRowBorderBrush", sp => ThemeBrushes.AmberTableRowBorderBrush(sp!));
            amberTheme.AddDeferred("InputBackgroundBrush", sp => ThemeBrushes.AmberInputBackgroundBrush(sp!));
            // This dictionary is chosen only while the requested variant equals AmberThemeVariant.
            resources.ThemeDictionaries.Add(AmberThemeVariant, amberTheme);

            // The converters sit in the root dictionary rather than in a theme dictionary. One
            // lazily created instance per key therefore serves every variant and is not recreated
            // when the theme changes.
            resources.AddDeferred("DateDisplayConverter", _ => new QuateVel.App.Converters.DateDisplayConverter());
            resources.AddDeferred("NumberDisplayConverter", _ => new QuateVel.App.Converters.NumberDisplayConverter());
            resources.AddDeferred("CurrencyDisplayConverter", _ => new QuateVel.App.Converters.CurrencyDisplayConverter());
            resources.AddDeferred("BooleanYesNoConverter", _ => new QuateVel.App.Converters.BooleanYesNoConverter());
            resources.AddDeferred("BiologicalAgentStatusBrushConverter", _ => new QuateVel.App.Converters.BiologicalAgentStatusBrushConverter());
            // Assigning a new dictionary replaces whatever app.Resources held before, so anything
            // added to it earlier is dropped.
            app.Resources = resources;

            // The Fluent styles go in first so that every app style added after them wins wherever
            // both set the same property on a matching control.
            app.Styles.Add(new FluentTheme(serviceProvider));

            // Window defaults. Background and foreground use DynamicResourceExtension, which
            // re-resolves when the variant changes; a plain brush value would keep the first
            // color. The font string is a comma-separated fallback chain, and the first family
            // that resolves, relative to baseUri or from the system, is used.
            app.Styles.Add(new Style(x => x.OfType<Window>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AppBackgroundBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
                    new Setter(TemplatedControl.FontFamilyProperty, new FontFamily(baseUri, "Exo 2, Inter, Segoe UI Variable, Segoe UI, Roboto, Sans-Serif"))
                }
            });

            // UserControls get a fixed literal brush instead of a theme key, so this background is
            // the same in every variant.
            app.Styles.Add(new Style(x => x.OfType<UserControl>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u))
                }
            });

            // A style setter ranks above an inherited value. Every TextBlock therefore takes
            // TextPrimaryBrush even inside a parent that sets a different Foreground, unless a
            // later class style or a local value overrides it.
            app.Styles.Add(new Style(x => x.OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"))
                }
            });

            // Class selectors apply only while the TextBlock's Classes contain the name. Because
            // these styles come after the plain TextBlock style, their foreground replaces the one
            // set there. Page titles get 28 px SemiBold.
            app.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("page-title"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 28d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"))
                }
            });

            // Secondary text color at 13 px, with the default weight.
            app.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("page-subtitle"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                    new Setter(TextBlock.FontSizeProperty, 13d)
                }
            });

            // Same size and color as page-subtitle, but SemiBold.
            app.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section-title"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 13d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"))
                }
            });

            // Thickness takes left, top, right, bottom, so (0,0,0,2) leaves only 2 px below the
            // label, between it and the field underneath.
            app.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("field-label"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 12d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 2))
                }
            });

            // Adds 10 px below the hint, and nothing above or beside it.
            app.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("count-hint"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                    new Setter(TextBlock.FontSizeProperty, 12d),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 10))
                }
            });

            // Table header text is SemiBold in the secondary color. The header's background comes
            // from the table-header-card Border style.
            app.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("table-header-text"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"))
                }
            });

            // TextBox base look. Padding (14,11,14,11) gives 14 px left and right and 11 px top
            // and bottom. TimeSpan.FromTicks(2000000) is 200 ms, because one tick is 100 ns.
            // Background and border brushes fade over that time whenever they change, whether from
            // hover, focus or a theme switch.
            app.Styles.Add(new Style(x => x.OfType<TextBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("InputBackgroundBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 11, 14, 11)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12, 12, 12, 12)),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
                    new Setter(Layoutable.MinHeightProperty, 44d),
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new BrushTransition { Property = TemplatedControl.BackgroundProperty, Duration = TimeSpan.FromTicks(2000000) },
                        new BrushTransition { Property = TemplatedControl.BorderBrushProperty, Duration = TimeSpan.FromTicks(2000000) }
                    })
                }
            });

            // Class(":pointerover") matches the pseudo-class Avalonia sets while the pointer is
            // over the control. Only the border changes, and the background stays
            // InputBackgroundBrush.
            app.Styles.Add(new Style(x => x.OfType<TextBox>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryHoverBrush"))
                }
            });

            // Added after the hover style, so a focused text box under the pointer shows
            // PrimaryBrush, not PrimaryHoverBrush.
            app.Styles.Add(new Style(x => x.OfType<TextBox>().Class(":focus"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryBrush"))
                }
            });

            // Mirrors the TextBox style except for a tighter 12 px by 9 px padding. Both controls
            // share the 44 px minimum height, so a combo box and a text box on one row line up.
            app.Styles.Add(new Style(x => x.OfType<ComboBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("InputBackgroundBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 9, 12, 9)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12, 12, 12, 12)),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
                    new Setter(Layoutable.MinHeightProperty, 44d),
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new BrushTransition { Property = TemplatedControl.BackgroundProperty, Duration = TimeSpan.FromTicks(2000000) },
                        new BrushTransition { Property = TemplatedControl.BorderBrushProperty, Duration = TimeSpan.FromTicks(2000000) }
                    })
                }
            });

            // Like the TextBox hover rule, only the border changes.
            app.Styles.Add(new Style(x => x.OfType<ComboBox>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryHoverBrush"))
                }
            });

            // Comes after the hover rule, so focus wins when both apply.
            app.Styles.Add(new Style(x => x.OfType<ComboBox>().Class(":focus"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryBrush"))
                }
            });

            // Base for every Button. Its foreground is a fixed literal brush rather than a theme
            // key, so primary button text looks the same in every variant. The four 200 ms
            // transitions stay in force for every Button class variant below, because none of them
            // sets TransitionsProperty.
            app.Styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4294967295u)),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12, 12, 12, 12)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 10, 16, 10)),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(Layoutable.MinHeightProperty, 40d),
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new BrushTransition { Property = TemplatedControl.BackgroundProperty, Duration = TimeSpan.FromTicks(2000000) },
                        new BrushTransition { Property = TemplatedControl.BorderBrushProperty, Duration = TimeSpan.FromTicks(2000000) },
                        new BrushTransition { Property = TemplatedControl.ForegroundProperty, Duration = TimeSpan.FromTicks(2000000) },
                        new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromTicks(2000000) }
                    })
                }
            });

            // Sets opacity to 1, but the pressed style added next sets 0.92. A button that is
            // hovered and pressed therefore ends up at 0.92.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryHoverBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryHoverBrush")),
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });

            // Added after :pointerover, so a hovered and pressed button takes these brushes. The
            // base DoubleTransition fades opacity between 1 and 0.92 over 200 ms.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryPressedBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryPressedBrush")),
                    new Setter(Visual.OpacityProperty, 0.92)
                }
            });

            // The class styles come after :pressed, so their brushes override the pressed brushes.
            // A pressed secondary button keeps the secondary or hover brushes but still takes 0.92
            // opacity from the pressed style.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("secondary-button"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderBrush"))
                }
            });

            // Chained selectors require both the class and the pseudo-class. This rule comes after
            // the secondary-button rest style, so it replaces all three of its brushes while
            // hovered.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("secondary-button").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryHoverBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryHoverBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4294967295u))
                }
            });

            // Danger buttons show a soft background with strong text and border, taken from the
            // DangerSoftBrush and DangerBrush keys.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("danger-button"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DangerSoftBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DangerBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("DangerBrush"))
                }
            });

            app.Styles.Add(new Style(x => x.OfType<Button>().Class("danger-button").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryHoverBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4294967295u)),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryHoverBrush"))
                }
            });

            // Nav buttons rest at 0.97 opacity and reach 1 on hover or selection, with the change
            // animated by the base Button's DoubleTransition. Left-aligned content, 46 px minimum
            // height and a 15 px corner radius set them apart from the default button.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("nav-button"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SidebarCardBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SidebarTextBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(13, 11, 13, 11)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(15, 15, 15, 15)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(Layoutable.MinHeightProperty, 46d),
                    new Setter(Visual.OpacityProperty, 0.97),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium)
                }
            });

            // Hover changes the background to SidebarHoverBrush and draws an AccentBrush border.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("nav-button").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SidebarHoverBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4294967295u)),
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });

            // selected-nav is a plain class, so this applies only while the button's Classes
            // contain it. It comes after the hover style, so a selected nav button under the
            // pointer keeps PrimaryPressedBrush instead of SidebarHoverBrush.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("nav-button").Class("selected-nav"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryPressedBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4294967295u)),
                    new Setter(Visual.OpacityProperty, 1d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold)
                }
            });

            // The last nav rule, so no earlier style can override these values for a hovered,
            // selected nav button. It does not set FontWeight, so SemiBold still comes from the
            // selected-nav style.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("nav-button").Class("selected-nav").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryPressedBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4294967295u)),
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });

            // Same resting look as nav-button, with content also centered vertically.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("quick-tool-button"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SidebarCardBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SidebarTextBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(15, 15, 15, 15)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(13, 11, 13, 11)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Layoutable.MinHeightProperty, 46d),
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                    new Setter(Visual.OpacityProperty, 0.97)
                }
            });

            // Unlike nav-button, the hover background is PrimaryHoverBrush, and the border matches
            // it.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("quick-tool-button").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryHoverBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryHoverBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4294967295u)),
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });

            // Day cells stretch to fill their layout slot, with a 98 px minimum height and zero
            // padding, so the cell's content template controls all inner spacing. Cells rest at
            // 0.98 opacity.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("calendar-day-button"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10, 10, 10, 10)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(Layoutable.MinHeightProperty, 98d),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(Visual.OpacityProperty, 0.98)
                }
            });

            // Hover deepens the background to SurfaceMutedBrush and draws an AccentBrush border.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("calendar-day-button").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SurfaceMutedBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });

            // Added after the hover style, so an outside-month day under the pointer stays at 0.52
            // opacity even though the hover rule sets 1.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("calendar-day-button").Class("outside-month"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0.52)
                }
            });

            // Today's cell gets a soft primary fill and a 2 px accent border. It does not change
            // opacity, so an outside-month today cell stays dimmed.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("calendar-day-button").Class("today"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimarySoftBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2, 2, 2, 2))
                }
            });

            // Comes after outside-month, so a selected day from another month returns to opacity 1
            // and uses SelectionBrush with a 2 px strong border.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("calendar-day-button").Class("selected"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SelectionBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderStrongBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2, 2, 2, 2)),
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });

            // For a selected day under the pointer, SurfaceMutedBrush replaces SelectionBrush. The
            // 2 px thickness still comes from the selected style.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("calendar-day-button").Class("selected").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SurfaceMutedBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderStrongBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"))
                }
            });

            // Last calendar rule. Take a hovered day that is both today and selected: it matches
            // the base, hover, today, selected, selected-hover rules and this one. It ends with a
            // PrimarySoftBrush background and an AccentBrush border 3 px thick, and its opacity is
            // 1 from the hover and selected rules.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("calendar-day-button").Class("today").Class("selected"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimarySoftBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(3, 3, 3, 3)),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"))
                }
            });

            // The theme toggle sets its own 38 px minimum height, replacing the base Button's 40
            // px. Its smaller 8 px vertical padding keeps the content compact.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("theme-toggle-button"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SurfaceMutedBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(14, 14, 14, 14)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 8, 14, 8)),
                    new Setter(Layoutable.MinHeightProperty, 38d)
                }
            });

            // Hover switches to the primary hover colors, with the fixed literal foreground used
            // by other hovered buttons.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("theme-toggle-button").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryHoverBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryHoverBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4294967295u))
                }
            });

            // Border is not a TemplatedControl, so these setters use Border's own properties.
            // BoxShadows.Parse reads offset X, offset Y, blur and spread, then the color: here a
            // shadow 12 px down with a 28 px blur and no spread.
            app.Styles.Add(new Style(x => x.OfType<Border>().Class("panel-card"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(18, 18, 18, 18)),
                    new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 12 28 0 #09000000"))
                }
            });

            // The table header card uses no shadow and a slightly smaller 14 px corner radius than
            // the panel card.
            app.Styles.Add(new Style(x => x.OfType<Border>().Class("table-header-card"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHeaderBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(14, 14, 14, 14))
                }
            });

            // The shadow sits 10 px down with a 24 px blur, a little tighter than panel-card's.
            app.Styles.Add(new Style(x => x.OfType<Border>().Class("table-shell"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceMutedBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(16, 16, 16, 16)),
                    new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 10 24 0 #08000000"))
                }
            });

            // The ListBox's own chrome uses fixed literal brushes and zero border thickness rather
            // than theme keys, so it looks the same in all variants. Row colors come from the item
            // styles below.
            app.Styles.Add(new Style(x => x.OfType<ListBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(16777215u)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u))
                }
            });

            // Zero padding and margin let each item template control its own spacing. The item
            // background is again a fixed literal brush.
            app.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u))
                }
            });

            // Template().OfType<ContentPresenter>() reaches into the ListBoxItem's control
            // template and styles the ContentPresenter there. The hover color is set on the
            // presenter that draws the item, not on the item's Background, which the previous
            // style fixes.
            app.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("PrimaryHoverBrush"))
                }
            });

            // Comes after the hover rule, so a selected item under the pointer shows
            // SelectionBrush.
            app.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SelectionBrush"))
                }
            });

            // Check box labels follow the theme's primary text color.
            app.Styles.Add(new Style(x => x.OfType<CheckBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"))
                }
            });
        }

        /// <summary>
        /// Factories for the Dark, Brown and Amber dictionaries. Each returns a new solid brush
        /// from a hex ARGB literal and runs when its deferred entry is first looked up. They return
        /// object to fit the AddDeferred factory signature. A method is tied to a key only by the
        /// AddDeferred calls above, so renaming a key means editing those calls, not these names.
        /// </summary>
        private static class ThemeBrushes
        {
            public static object DarkAppBackgroundBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF0B1714u);
            public static object DarkTopBarBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF10211Cu);
            public static object DarkTopBarOverlayBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF1F3A31u);
            public static object DarkSurfaceBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF132822u);
            public static object DarkSurfaceMutedBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF0F201Bu);
            public static object DarkSurfaceHoverBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF1A3A30u);
            public static object DarkSidebarBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF0E1D19u);
            public static object DarkSidebarCardBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF15302Au);
            public static object DarkSidebarHoverBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF1D4036u);
            public static object DarkSidebarSelectedBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF1F4A3Du);
            /// <summary>
            /// Same literal as DarkSelectionBorderBrush. The two are independent copies, so
            /// changing one leaves the other as it is.
            /// </summary>
            public static object DarkSidebarSelectedBorderBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF34C58Eu);
            public static object DarkPrimaryBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF1E9E6Au);
            public static object DarkPrimaryHoverBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF25B47Au);
            public static object DarkPrimaryPressedBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF177F55u);
            public static object DarkPrimarySoftBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF173D31u);
            public static object DarkSecondaryBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF2E8BC0u);
            /// <summary>
            /// DarkAccentBrush borders hovered and selected nav buttons and today's calendar cell
            /// in the dark variant.
            /// </summary>
            public static object DarkAccentBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFF2B233u);
            public static object DarkBorderBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF24443Au);
            public static object DarkBorderStrongBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF3C6B5Cu);
            public static object DarkTextPrimaryBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFE8F3EEu);
            public static object DarkTextSecondaryBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF9FB9AEu);
            public static object DarkSidebarTextBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFDCEBE4u);
            public static object DarkSidebarMutedTextBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF8AA69Au);
            public static object DarkDangerBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFF0736Au);
            public static object DarkDangerSoftBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF3A1F1Eu);
            public static object DarkSelectionBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF1F5142u);
            /// <summary>
            /// Repeats DarkSidebarSelectedBorderBrush's literal.
            /// </summary>
            public static object DarkSelectionBorderBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF34C58Eu);
            public static object DarkTableHeaderBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF17312Au);
            public static object DarkTableRowBorderBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF22423Au);
            public static object DarkInputBackgroundBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF0F221Cu);
            /// <summary>
            /// Brown group. Like the dark group, every entry is a flat color, including the
            /// background and top-bar overlay that are gradients in the light variant.
            /// </summary>
            public static object BrownAppBackgroundBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF2A1A10u);
            public static object BrownTopBarBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF47231Au);
            public static object BrownTopBarOverlayBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF49331Du);
            public static object BrownSurfaceBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF3A2616u);
            public static object BrownSurfaceMutedBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF311F12u);
            public static object BrownSurfaceHoverBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF4A3220u);
            public static object BrownSidebarBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF452C16u);
            public static object BrownSidebarCardBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF523820u);
            public static object BrownSidebarHoverBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF5E4128u);
            public static object BrownSidebarSelectedBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF6A4A2Cu);
            /// <summary>
            /// The same literal appears in BrownAccentBrush, BrownSelectionBorderBrush and
            /// AmberPrimaryHoverBrush.
            /// </summary>
            public static object BrownSidebarSelectedBorderBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFEE9B45u);
            public static object BrownPrimaryBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFB8733Au);
            public static object BrownPrimaryHoverBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFCC8447u);
            public static object BrownPrimaryPressedBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF9A5F2Eu);
            public static object BrownPrimarySoftBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF4D3320u);
            public static object BrownSecondaryBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFD7BD96u);
            public static object BrownAccentBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFEE9B45u);
            public static object BrownBorderBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF5A3F27u);
            public static object BrownBorderStrongBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF7A5835u);
            /// <summary>
            /// BrownSidebarTextBrush and AmberSidebarTextBrush use this same literal.
            /// </summary>
            public static object BrownTextPrimaryBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFFFF0D8u);
            public static object BrownTextSecondaryBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFD8C09Au);
            public static object BrownSidebarTextBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFFFF0D8u);
            public static object BrownSidebarMutedTextBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFD7BD96u);
            /// <summary>
            /// The same literal as AmberDangerBrush, so danger text matches in the brown and amber
            /// variants.
            /// </summary>
            public static object BrownDangerBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFF08B76u);
            public static object BrownDangerSoftBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF4A2219u);
            public static object BrownSelectionBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF5C3F24u);
            public static object BrownSelectionBorderBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFEE9B45u);
            public static object BrownTableHeaderBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF432B18u);
            public static object BrownTableRowBorderBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF553A23u);
            public static object BrownInputBackgroundBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF2F1E12u);
            /// <summary>
            /// Amber group, covering the same thirty keys as the Dark and Brown groups.
            /// </summary>
            public static object AmberAppBackgroundBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF241A0Cu);
            public static object AmberTopBarBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF3A2A10u);
            public static object AmberTopBarOverlayBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF5A4118u);
            public static object AmberSurfaceBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF33260Fu);
            public static object AmberSurfaceMutedBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF2B200Cu);
            public static object AmberSurfaceHoverBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF453314u);
            public static object AmberSidebarBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF2E2210u);
            public static object AmberSidebarCardBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF3D2D12u);
            public static object AmberSidebarHoverBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF4C3816u);
            public static object AmberSidebarSelectedBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF5A4219u);
            /// <summary>
            /// Shares its literal with AmberAccentBrush and AmberSelectionBorderBrush.
            /// </summary>
            public static object AmberSidebarSelectedBorderBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFFFC04Du);
            public static object AmberPrimaryBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFE08A1Eu);
            /// <summary>
            /// Repeats BrownAccentBrush's literal.
            /// </summary>
            public static object AmberPrimaryHoverBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFEE9B45u);
            public static object AmberPrimaryPressedBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFC0731Au);
            public static object AmberPrimarySoftBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF4A3514u);
            public static object AmberSecondaryBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFF2C46Du);
            /// <summary>
            /// Borders hovered and selected nav buttons and today's calendar cell in the amber
            /// variant.
            /// </summary>
            public static object AmberAccentBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFFFC04Du);
            public static object AmberBorderBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF54401Cu);
            public static object AmberBorderStrongBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF7A5E2Au);
            public static object AmberTextPrimaryBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFFFF4E0u);
            public static object AmberTextSecondaryBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFE3C89Au);
            public static object AmberSidebarTextBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFFFF0D8u);
            public static object AmberSidebarMutedTextBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFD8B77Eu);
            public static object AmberDangerBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFF08B76u);
            /// <summary>
            /// Uses the same literal as BrownTopBarBrush.
            /// </summary>
            public static object AmberDangerSoftBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF47231Au);
            public static object AmberSelectionBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF5E4519u);
            public static object AmberSelectionBorderBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFFFC04Du);
            public static object AmberTableHeaderBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF3E2E12u);
            public static object AmberTableRowBorderBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF4E3A18u);
            /// <summary>
            /// Backs text boxes and combo boxes in the amber variant through the
            /// InputBackgroundBrush key.
            /// </summary>
            public static object AmberInputBackgroundBrush(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF2A1F0Cu);
        }
    }
}
