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
        private static void ru(IServiceProvider? serviceProvider, App app)
        {
            var baseUri = new Uri("avares://QUATEVEL/App.axaml");
            app.RequestedThemeVariant = ThemeVariant.Light;

            var resources = new ResourceDictionary();

            var lightTheme = new ResourceDictionary();
            lightTheme.AddDeferred("AppBackgroundBrush", _ => new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
            });
            lightTheme.AddDeferred("TopBarBrush", _ => new ImmutableSolidColorBrush(4282462764u));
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
            lightTheme.AddDeferred("SurfaceBrush", _ => new ImmutableSolidColorBrush(4294309365u));
            lightTheme.AddDeferred("SurfaceMutedBrush", _ => new ImmutableSolidColorBrush(4294705390u));
            lightTheme.AddDeferred("SurfaceHoverBrush", _ => new ImmutableSolidColorBrush(4294177779u));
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
            lightTheme.AddDeferred("SidebarCardBrush", _ => new ImmutableSolidColorBrush(4293977566u));
            lightTheme.AddDeferred("SidebarHoverBrush", _ => new ImmutableSolidColorBrush(4293648078u));
            lightTheme.AddDeferred("SidebarSelectedBrush", _ => new ImmutableSolidColorBrush(4293651170u));
            lightTheme.AddDeferred("SidebarSelectedBorderBrush", _ => new ImmutableSolidColorBrush(4282727360u));
            lightTheme.AddDeferred("PrimaryBrush", _ => new ImmutableSolidColorBrush(4283071760u));
            lightTheme.AddDeferred("PrimaryHoverBrush", _ => new ImmutableSolidColorBrush(4282661446u));
            lightTheme.AddDeferred("PrimaryPressedBrush", _ => new ImmutableSolidColorBrush(4281804342u));
            lightTheme.AddDeferred("PrimarySoftBrush", _ => new ImmutableSolidColorBrush(4293647063u));
            lightTheme.AddDeferred("SecondaryBrush", _ => new ImmutableSolidColorBrush(4280941433u));
            lightTheme.AddDeferred("AccentBrush", _ => new ImmutableSolidColorBrush(4294769920u));
            lightTheme.AddDeferred("BorderBrush", _ => new ImmutableSolidColorBrush(4292797138u));
            lightTheme.AddDeferred("BorderStrongBrush", _ => new ImmutableSolidColorBrush(4289570471u));
            lightTheme.AddDeferred("TextPrimaryBrush", _ => new ImmutableSolidColorBrush(4278598970u));
            lightTheme.AddDeferred("TextSecondaryBrush", _ => new ImmutableSolidColorBrush(4283525952u));
            lightTheme.AddDeferred("SidebarTextBrush", _ => new ImmutableSolidColorBrush(4281607203u));
            lightTheme.AddDeferred("SidebarMutedTextBrush", _ => new ImmutableSolidColorBrush(4283257939u));
            lightTheme.AddDeferred("DangerBrush", _ => new ImmutableSolidColorBrush(4289126959u));
            lightTheme.AddDeferred("DangerSoftBrush", _ => new ImmutableSolidColorBrush(4294111214u));
            lightTheme.AddDeferred("SelectionBrush", _ => new ImmutableSolidColorBrush(4290701287u));
            lightTheme.AddDeferred("SelectionBorderBrush", _ => new ImmutableSolidColorBrush(4282325323u));
            lightTheme.AddDeferred("TableHeaderBrush", _ => new ImmutableSolidColorBrush(4292597480u));
            lightTheme.AddDeferred("TableRowBorderBrush", _ => new ImmutableSolidColorBrush(4290954769u));
            lightTheme.AddDeferred("InputBackgroundBrush", _ => new ImmutableSolidColorBrush(4294908404u));
            resources.ThemeDictionaries.Add(ThemeVariant.Light, lightTheme);

            var darkTheme = new ResourceDictionary();
            darkTheme.AddDeferred("AppBackgroundBrush", sp => XamlClosure_1.Build_31(sp!));
            darkTheme.AddDeferred("TopBarBrush", sp => XamlClosure_1.Build_32(sp!));
            darkTheme.AddDeferred("TopBarOverlayBrush", sp => XamlClosure_1.Build_33(sp!));
            darkTheme.AddDeferred("SurfaceBrush", sp => XamlClosure_1.Build_34(sp!));
            darkTheme.AddDeferred("SurfaceMutedBrush", sp => XamlClosure_1.Build_35(sp!));
            darkTheme.AddDeferred("SurfaceHoverBrush", sp => XamlClosure_1.Build_36(sp!));
            darkTheme.AddDeferred("SidebarBrush", sp => XamlClosure_1.Build_37(sp!));
            darkTheme.AddDeferred("SidebarCardBrush", sp => XamlClosure_1.Build_38(sp!));
            darkTheme.AddDeferred("SidebarHoverBrush", sp => XamlClosure_1.Build_39(sp!));
            darkTheme.AddDeferred("SidebarSelectedBrush", sp => XamlClosure_1.Build_40(sp!));
            darkTheme.AddDeferred("SidebarSelectedBorderBrush", sp => XamlClosure_1.Build_41(sp!));
            darkTheme.AddDeferred("PrimaryBrush", sp => XamlClosure_1.Build_42(sp!));
            darkTheme.AddDeferred("PrimaryHoverBrush", sp => XamlClosure_1.Build_43(sp!));
            darkTheme.AddDeferred("PrimaryPressedBrush", sp => XamlClosure_1.Build_44(sp!));
            darkTheme.AddDeferred("PrimarySoftBrush", sp => XamlClosure_1.Build_45(sp!));
            darkTheme.AddDeferred("SecondaryBrush", sp => XamlClosure_1.Build_46(sp!));
            darkTheme.AddDeferred("AccentBrush", sp => XamlClosure_1.Build_47(sp!));
            darkTheme.AddDeferred("BorderBrush", sp => XamlClosure_1.Build_48(sp!));
            darkTheme.AddDeferred("BorderStrongBrush", sp => XamlClosure_1.Build_49(sp!));
            darkTheme.AddDeferred("TextPrimaryBrush", sp => XamlClosure_1.Build_50(sp!));
            darkTheme.AddDeferred("TextSecondaryBrush", sp => XamlClosure_1.Build_51(sp!));
            darkTheme.AddDeferred("SidebarTextBrush", sp => XamlClosure_1.Build_52(sp!));
            darkTheme.AddDeferred("SidebarMutedTextBrush", sp => XamlClosure_1.Build_53(sp!));
            darkTheme.AddDeferred("DangerBrush", sp => XamlClosure_1.Build_54(sp!));
            darkTheme.AddDeferred("DangerSoftBrush", sp => XamlClosure_1.Build_55(sp!));
            darkTheme.AddDeferred("SelectionBrush", sp => XamlClosure_1.Build_56(sp!));
            darkTheme.AddDeferred("SelectionBorderBrush", sp => XamlClosure_1.Build_57(sp!));
            darkTheme.AddDeferred("TableHeaderBrush", sp => XamlClosure_1.Build_58(sp!));
            darkTheme.AddDeferred("TableRowBorderBrush", sp => XamlClosure_1.Build_59(sp!));
            darkTheme.AddDeferred("InputBackgroundBrush", sp => XamlClosure_1.Build_60(sp!));
            resources.ThemeDictionaries.Add(ThemeVariant.Dark, darkTheme);

            var brownTheme = new ResourceDictionary();
            brownTheme.AddDeferred("AppBackgroundBrush", sp => XamlClosure_1.Build_61(sp!));
            brownTheme.AddDeferred("TopBarBrush", sp => XamlClosure_1.Build_62(sp!));
            brownTheme.AddDeferred("TopBarOverlayBrush", sp => XamlClosure_1.Build_63(sp!));
            brownTheme.AddDeferred("SurfaceBrush", sp => XamlClosure_1.Build_64(sp!));
            brownTheme.AddDeferred("SurfaceMutedBrush", sp => XamlClosure_1.Build_65(sp!));
            brownTheme.AddDeferred("SurfaceHoverBrush", sp => XamlClosure_1.Build_66(sp!));
            brownTheme.AddDeferred("SidebarBrush", sp => XamlClosure_1.Build_67(sp!));
            brownTheme.AddDeferred("SidebarCardBrush", sp => XamlClosure_1.Build_68(sp!));
            brownTheme.AddDeferred("SidebarHoverBrush", sp => XamlClosure_1.Build_69(sp!));
            brownTheme.AddDeferred("SidebarSelectedBrush", sp => XamlClosure_1.Build_70(sp!));
            brownTheme.AddDeferred("SidebarSelectedBorderBrush", sp => XamlClosure_1.Build_71(sp!));
            brownTheme.AddDeferred("PrimaryBrush", sp => XamlClosure_1.Build_72(sp!));
            brownTheme.AddDeferred("PrimaryHoverBrush", sp => XamlClosure_1.Build_73(sp!));
            brownTheme.AddDeferred("PrimaryPressedBrush", sp => XamlClosure_1.Build_74(sp!));
            brownTheme.AddDeferred("PrimarySoftBrush", sp => XamlClosure_1.Build_75(sp!));
            brownTheme.AddDeferred("SecondaryBrush", sp => XamlClosure_1.Build_76(sp!));
            brownTheme.AddDeferred("AccentBrush", sp => XamlClosure_1.Build_77(sp!));
            brownTheme.AddDeferred("BorderBrush", sp => XamlClosure_1.Build_78(sp!));
            brownTheme.AddDeferred("BorderStrongBrush", sp => XamlClosure_1.Build_79(sp!));
            brownTheme.AddDeferred("TextPrimaryBrush", sp => XamlClosure_1.Build_80(sp!));
            brownTheme.AddDeferred("TextSecondaryBrush", sp => XamlClosure_1.Build_81(sp!));
            brownTheme.AddDeferred("SidebarTextBrush", sp => XamlClosure_1.Build_82(sp!));
            brownTheme.AddDeferred("SidebarMutedTextBrush", sp => XamlClosure_1.Build_83(sp!));
            brownTheme.AddDeferred("DangerBrush", sp => XamlClosure_1.Build_84(sp!));
            brownTheme.AddDeferred("DangerSoftBrush", sp => XamlClosure_1.Build_85(sp!));
            brownTheme.AddDeferred("SelectionBrush", sp => XamlClosure_1.Build_86(sp!));
            brownTheme.AddDeferred("SelectionBorderBrush", sp => XamlClosure_1.Build_87(sp!));
            brownTheme.AddDeferred("TableHeaderBrush", sp => XamlClosure_1.Build_88(sp!));
            brownTheme.AddDeferred("TableRowBorderBrush", sp => XamlClosure_1.Build_89(sp!));
            brownTheme.AddDeferred("InputBackgroundBrush", sp => XamlClosure_1.Build_90(sp!));
            resources.ThemeDictionaries.Add(BrownThemeVariant, brownTheme);

            var amberTheme = new ResourceDictionary();
            amberTheme.AddDeferred("AppBackgroundBrush", sp => XamlClosure_1.Build_91(sp!));
            amberTheme.AddDeferred("TopBarBrush", sp => XamlClosure_1.Build_92(sp!));
            amberTheme.AddDeferred("TopBarOverlayBrush", sp => XamlClosure_1.Build_93(sp!));
            amberTheme.AddDeferred("SurfaceBrush", sp => XamlClosure_1.Build_94(sp!));
            amberTheme.AddDeferred("SurfaceMutedBrush", sp => XamlClosure_1.Build_95(sp!));
            amberTheme.AddDeferred("SurfaceHoverBrush", sp => XamlClosure_1.Build_96(sp!));
            amberTheme.AddDeferred("SidebarBrush", sp => XamlClosure_1.Build_97(sp!));
            amberTheme.AddDeferred("SidebarCardBrush", sp => XamlClosure_1.Build_98(sp!));
            amberTheme.AddDeferred("SidebarHoverBrush", sp => XamlClosure_1.Build_99(sp!));
            amberTheme.AddDeferred("SidebarSelectedBrush", sp => XamlClosure_1.Build_100(sp!));
            amberTheme.AddDeferred("SidebarSelectedBorderBrush", sp => XamlClosure_1.Build_101(sp!));
            amberTheme.AddDeferred("PrimaryBrush", sp => XamlClosure_1.Build_102(sp!));
            amberTheme.AddDeferred("PrimaryHoverBrush", sp => XamlClosure_1.Build_103(sp!));
            amberTheme.AddDeferred("PrimaryPressedBrush", sp => XamlClosure_1.Build_104(sp!));
            amberTheme.AddDeferred("PrimarySoftBrush", sp => XamlClosure_1.Build_105(sp!));
            amberTheme.AddDeferred("SecondaryBrush", sp => XamlClosure_1.Build_106(sp!));
            amberTheme.AddDeferred("AccentBrush", sp => XamlClosure_1.Build_107(sp!));
            amberTheme.AddDeferred("BorderBrush", sp => XamlClosure_1.Build_108(sp!));
            amberTheme.AddDeferred("BorderStrongBrush", sp => XamlClosure_1.Build_109(sp!));
            amberTheme.AddDeferred("TextPrimaryBrush", sp => XamlClosure_1.Build_110(sp!));
            amberTheme.AddDeferred("TextSecondaryBrush", sp => XamlClosure_1.Build_111(sp!));
            amberTheme.AddDeferred("SidebarTextBrush", sp => XamlClosure_1.Build_112(sp!));
            amberTheme.AddDeferred("SidebarMutedTextBrush", sp => XamlClosure_1.Build_113(sp!));
            amberTheme.AddDeferred("DangerBrush", sp => XamlClosure_1.Build_114(sp!));
            amberTheme.AddDeferred("DangerSoftBrush", sp => XamlClosure_1.Build_115(sp!));
            amberTheme.AddDeferred("SelectionBrush", sp => XamlClosure_1.Build_116(sp!));
            amberTheme.AddDeferred("SelectionBorderBrush", sp => XamlClosure_1.Build_117(sp!));
            amberTheme.AddDeferred("TableHeaderBrush", sp => XamlClosure_1.Build_118(sp!));
            amberTheme.AddDeferred("TableRowBorderBrush", sp => XamlClosure_1.Build_119(sp!));
            amberTheme.AddDeferred("InputBackgroundBrush", sp => XamlClosure_1.Build_120(sp!));
            resources.ThemeDictionaries.Add(AmberThemeVariant, amberTheme);

            resources.AddDeferred("DateDisplayConverter", _ => new QuateVel.App.Converters.DateDisplayConverter());
            resources.AddDeferred("NumberDisplayConverter", _ => new QuateVel.App.Converters.NumberDisplayConverter());
            resources.AddDeferred("CurrencyDisplayConverter", _ => new QuateVel.App.Converters.CurrencyDisplayConverter());
            resources.AddDeferred("BooleanYesNoConverter", _ => new QuateVel.App.Converters.BooleanYesNoConverter());
            resources.AddDeferred("BiologicalAgentStatusBrushConverter", _ => new QuateVel.App.Converters.BiologicalAgentStatusBrushConverter());
            app.Resources = resources;

            app.Styles.Add(new FluentTheme(serviceProvider));

            app.Styles.Add(new Style(x => x.OfType<Window>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AppBackgroundBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
                    new Setter(TemplatedControl.FontFamilyProperty, new FontFamily(baseUri, "Exo 2, Inter, Segoe UI Variable, Segoe UI, Roboto, Sans-Serif"))
                }
            });

            app.Styles.Add(new Style(x => x.OfType<UserControl>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u))
                }
            });

            app.Styles.Add(new Style(x => x.OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"))
                }
            });

            app.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("page-title"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 28d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"))
                }
            });

            app.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("page-subtitle"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                    new Setter(TextBlock.FontSizeProperty, 13d)
                }
            });

            app.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section-title"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 13d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"))
                }
            });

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

            app.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("count-hint"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                    new Setter(TextBlock.FontSizeProperty, 12d),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 10))
                }
            });

            app.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("table-header-text"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"))
                }
            });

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

            app.Styles.Add(new Style(x => x.OfType<TextBox>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryHoverBrush"))
                }
            });

            app.Styles.Add(new Style(x => x.OfType<TextBox>().Class(":focus"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryBrush"))
                }
            });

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

            app.Styles.Add(new Style(x => x.OfType<ComboBox>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryHoverBrush"))
                }
            });

            app.Styles.Add(new Style(x => x.OfType<ComboBox>().Class(":focus"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryBrush"))
                }
            });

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

            app.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryHoverBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryHoverBrush")),
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });

            app.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryPressedBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryPressedBrush")),
                    new Setter(Visual.OpacityProperty, 0.92)
                }
            });

            app.Styles.Add(new Style(x => x.OfType<Button>().Class("secondary-button"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderBrush"))
                }
            });

            app.Styles.Add(new Style(x => x.OfType<Button>().Class("secondary-button").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryHoverBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryHoverBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4294967295u))
                }
            });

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

            app.Styles.Add(new Style(x => x.OfType<Button>().Class("calendar-day-button").Class("outside-month"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0.52)
                }
            });

            app.Styles.Add(new Style(x => x.OfType<Button>().Class("calendar-day-button").Class("today"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimarySoftBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2, 2, 2, 2))
                }
            });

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

            app.Styles.Add(new Style(x => x.OfType<Button>().Class("calendar-day-button").Class("selected").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SurfaceMutedBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderStrongBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"))
                }
            });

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

            app.Styles.Add(new Style(x => x.OfType<Button>().Class("theme-toggle-button").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryHoverBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryHoverBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4294967295u))
                }
            });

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

            app.Styles.Add(new Style(x => x.OfType<ListBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(16777215u)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u))
                }
            });

            app.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u))
                }
            });

            app.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("PrimaryHoverBrush"))
                }
            });

            app.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SelectionBrush"))
                }
            });

            app.Styles.Add(new Style(x => x.OfType<CheckBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"))
                }
            });
        }

        private static class XamlClosure_1
        {
            public static object Build_31(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF0B1714u);
            public static object Build_32(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF10211Cu);
            public static object Build_33(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF1F3A31u);
            public static object Build_34(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF132822u);
            public static object Build_35(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF0F201Bu);
            public static object Build_36(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF1A3A30u);
            public static object Build_37(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF0E1D19u);
            public static object Build_38(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF15302Au);
            public static object Build_39(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF1D4036u);
            public static object Build_40(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF1F4A3Du);
            public static object Build_41(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF34C58Eu);
            public static object Build_42(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF1E9E6Au);
            public static object Build_43(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF25B47Au);
            public static object Build_44(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF177F55u);
            public static object Build_45(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF173D31u);
            public static object Build_46(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF2E8BC0u);
            public static object Build_47(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFF2B233u);
            public static object Build_48(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF24443Au);
            public static object Build_49(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF3C6B5Cu);
            public static object Build_50(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFE8F3EEu);
            public static object Build_51(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF9FB9AEu);
            public static object Build_52(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFDCEBE4u);
            public static object Build_53(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF8AA69Au);
            public static object Build_54(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFF0736Au);
            public static object Build_55(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF3A1F1Eu);
            public static object Build_56(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF1F5142u);
            public static object Build_57(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF34C58Eu);
            public static object Build_58(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF17312Au);
            public static object Build_59(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF22423Au);
            public static object Build_60(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF0F221Cu);
            public static object Build_61(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF2A1A10u);
            public static object Build_62(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF47231Au);
            public static object Build_63(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF49331Du);
            public static object Build_64(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF3A2616u);
            public static object Build_65(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF311F12u);
            public static object Build_66(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF4A3220u);
            public static object Build_67(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF452C16u);
            public static object Build_68(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF523820u);
            public static object Build_69(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF5E4128u);
            public static object Build_70(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF6A4A2Cu);
            public static object Build_71(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFEE9B45u);
            public static object Build_72(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFB8733Au);
            public static object Build_73(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFCC8447u);
            public static object Build_74(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF9A5F2Eu);
            public static object Build_75(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF4D3320u);
            public static object Build_76(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFD7BD96u);
            public static object Build_77(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFEE9B45u);
            public static object Build_78(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF5A3F27u);
            public static object Build_79(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF7A5835u);
            public static object Build_80(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFFFF0D8u);
            public static object Build_81(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFD8C09Au);
            public static object Build_82(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFFFF0D8u);
            public static object Build_83(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFD7BD96u);
            public static object Build_84(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFF08B76u);
            public static object Build_85(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF4A2219u);
            public static object Build_86(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF5C3F24u);
            public static object Build_87(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFEE9B45u);
            public static object Build_88(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF432B18u);
            public static object Build_89(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF553A23u);
            public static object Build_90(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF2F1E12u);
            public static object Build_91(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF241A0Cu);
            public static object Build_92(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF3A2A10u);
            public static object Build_93(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF5A4118u);
            public static object Build_94(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF33260Fu);
            public static object Build_95(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF2B200Cu);
            public static object Build_96(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF453314u);
            public static object Build_97(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF2E2210u);
            public static object Build_98(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF3D2D12u);
            public static object Build_99(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF4C3816u);
            public static object Build_100(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF5A4219u);
            public static object Build_101(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFFFC04Du);
            public static object Build_102(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFE08A1Eu);
            public static object Build_103(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFEE9B45u);
            public static object Build_104(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFC0731Au);
            public static object Build_105(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF4A3514u);
            public static object Build_106(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFF2C46Du);
            public static object Build_107(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFFFC04Du);
            public static object Build_108(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF54401Cu);
            public static object Build_109(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF7A5E2Au);
            public static object Build_110(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFFFF4E0u);
            public static object Build_111(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFE3C89Au);
            public static object Build_112(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFFFF0D8u);
            public static object Build_113(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFD8B77Eu);
            public static object Build_114(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFF08B76u);
            public static object Build_115(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF47231Au);
            public static object Build_116(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF5E4519u);
            public static object Build_117(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFFFFC04Du);
            public static object Build_118(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF3E2E12u);
            public static object Build_119(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF4E3A18u);
            public static object Build_120(IServiceProvider sp) => new ImmutableSolidColorBrush(0xFF2A1F0Cu);
        }
    }
}
