/*
 * Draws and redraws a two-bar cost chart from a ControlPanelViewModel and builds Grid rows that
 * display bound metric values as horizontal bars. When the DataContext is set, the view subscribes
 * to the view model's property changes and rebuilds the chart on every relevant change, so the
 * chart always mirrors the current input-cost and harvest-revenue figures. The bar-row builders
 * return controls whose contents come from bindings on the row's data context, not from values
 * passed in. A static table pairs metric keys with labels, unit symbols and selectors over a
 * FarmHealthSnapshot.
 */
namespace QuateVel.App.Modules;

using System;
using System.Linq;
using QuateVel.App.Modules;
using QuateVel.Application;
using QuateVel.Application.DecisionEngine;
using QuateVel.Application.FarmConnection;
using QuateVel.Data;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

public partial class ControlPanelModuleView : UserControl
        {
            /// <summary>
            /// Fixed track width for cost bar rows, passed by BuildCostBarRow to BuildBarRow.
            /// </summary>
            private const double CostComparisonChartWidth = 260.0;
    
    /// <summary>
    /// Describes one metric: a key, a display label, a unit or currency symbol, a selector that
    /// reads the value from a snapshot, and whether larger values count as better (false unless
    /// given).
    /// </summary>
    private sealed record FarmMetricDefinition(
        string MetricKey,
        string Label,
        string CurrencySymbol,
        Func<FarmHealthSnapshot, object?> Selector,
        bool HigherIsBetter = false);

    /// <summary>
    /// In the payback entry, the value comes from ProfitabilityMetrics.PaybackMonths, and falls
    /// back to Form?.PaybackMonths only when that is null.
    /// </summary>
    private static readonly FarmMetricDefinition[] FarmMetricDefinitions =
    [
        new("overall_score", "Ψ€ΈΓΉΡ§ΎβΑΓΰ¦°Δ‚»€Ρ€” ΓΨѴ∑Δ…¦»Γ³‚ ", "SAR", s => s.OverallScore, true),
        new("required_wage_asr", "ΤÖˆΦΚÖʬ·÷ģÖ´∆Ξ’÷§÷Ε≈ ≠÷÷’Ζ≠ø „÷Ζ≠Γ", "/ASR", s => s.RequiredWageAsr),
        new("revenue_per_jarib", "£„Γβ÷’ÖØ°•… ‚≤’ Χ‚÷ÖΦ…  ≤ΡΧØ¨”≤Δß¬Ξ…¬¿Φ‘ΑΌΫ…Φ…»®‹… ¬ΜΜ’ Ώ¿Φ‘ΑΌΫ…Φ…»®´ŒΡØ… ¬ΜΜ’ Ώ¿Φ‘ΑΌΫ…Φ…»®,šŒ", "/Ηβ", s => s.AverageRevenuePerJarib, true),
        new("total_income_4_month", "»Ψ’€˙Δ”–◊Ργ…ΧŽ»…Ψ’€˙Δ”–◊Ργ–“÷§ ‚ ÷’÷Φ…Χ‚÷ÖΦ…", "SAR", s => s.TotalIncomeAfghani, true),
        new("total_income_usd", "»Ψ’€˙Δ”–◊Ργ…ΧŽ»»Ψ’€˙Δ”–◊ΡυΡ”—◊÷’÷ π—÷ξ÷’÷ ÷ ∆’µΦ…ΧŽ»»»Ψ’€˙Δ”–◊Ργ–“÷§ ‚ ÷’÷Φ…  ∆’µΦ—", "$", s => UsdFrom(s.TotalIncomeAfghani), true),
        new("payback_months", "‹Δ¬‚ σ–ØŒ¬»‹Δ¬‚ σ–ØŒ¬»Ζ«°‚‚ »…ß‚ ∆„Ψ§»Ö§¬‚ ", "months", s => (object?)(s.ProfitabilityMetrics.PaybackMonths??(object?)s.Form?.PaybackMonths)),
    ];

    /// <summary>
    /// InitializeComponent must run first so that the named CostComparisonChart grid exists when
    /// UpdateCostChart looks it up.
    /// </summary>
    public ControlPanelModuleView()
    {
        InitializeComponent();
        DataContextChanged += ControlPanelModuleView_DataContextChanged;
    }

    private void ControlPanelModuleView_DataContextChanged(object? sender, EventArgs e)
    {
        // The chart is drawn only for a ControlPanelViewModel; any other DataContext is ignored
        // and the previous drawing stays.
        if (DataContext is ControlPanelViewModel vm)
        {
            vm.PropertyChanged += (sender, args) =>
            {
                // Only these four properties affect the bar heights or labels, so other property
                // changes do not trigger a redraw.
                if (args.PropertyName == nameof(ControlPanelViewModel.CostComparisonBars)
                    || args.PropertyName == nameof(ControlPanelViewModel.TotalWaterUsageCost)
                    || args.PropertyName == nameof(ControlPanelViewModel.InputCostBarHeight)
                    || args.PropertyName == nameof(ControlPanelViewModel.HarvestCostBarHeight))
                {
                    UpdateCostChart();
                }
            };
            // Draws once immediately, because no PropertyChanged event may arrive until a value
            // later changes.
            UpdateCostChart();
        }
    }

    private void UpdateCostChart()
    {
        // Returns without drawing if the named grid is not found or the DataContext is not the
        // expected view model.
        var container = this.FindControl<Grid>("CostComparisonChart");
        if (container == null || !(DataContext is ControlPanelViewModel vm))
            return;

        // Each call throws away the old canvas and builds a new one, so repeated calls do not
        // stack bars.
        container.Children.Clear();
        var canvas = new Canvas();
        container.Children.Add(canvas);

        // Layout in pixels: two bars 80 wide, 20 apart, starting 20 from the left.
        double barWidth = 80;
        double spacing = 20;
        double margin = 20;

        // Clamps each height to at least 4 so a zero or negative value still shows a visible
        // sliver, e.g. 0 becomes 4 and 120 stays 120.
        double inputBarHeight = Math.Max(4, vm.InputCostBarHeight);
        double harvestBarHeight = Math.Max(4, vm.HarvestCostBarHeight);

        var inputBar = new Border
        {
            Width = barWidth,
            Height = inputBarHeight,
            Background = new SolidColorBrush(Color.Parse("#4CAF50")),
            CornerRadius = new CornerRadius(4, 4, 0, 0),
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = new TextBlock
            {
                Text = $"${vm.TotalInputCost:N0}",
                Foreground = new SolidColorBrush(Color.Parse("#FFFFFF")),
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Avalonia.Thickness(0, 0, 0, 4)
            }
        };
        // Bars sit 30 up from the canvas bottom, which leaves room for the label placed at bottom
        // 6 underneath.
        Canvas.SetLeft(inputBar, margin);
        Canvas.SetBottom(inputBar, 30);

        var inputLabel = new TextBlock
        {
            Text = "–“’π’ Ψ¬—◊«΄…κ –“’π’ Ψ¬—◊",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.Parse("#4C566A")),
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = barWidth
        };
        Canvas.SetLeft(inputLabel, margin);
        Canvas.SetBottom(inputLabel, 6);

        var harvestBar = new Border
        {
            Width = barWidth,
            Height = harvestBarHeight,
            Background = new SolidColorBrush(Color.Parse("#2196F3")),
            CornerRadius = new CornerRadius(4, 4, 0, 0),
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = new TextBlock
            {
                Text = $"${vm.TotalHarvestRevenue:N0}",
                Foreground = new SolidColorBrush(Color.Parse("#FFFFFF")),
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Avalonia.Thickness(0, 0, 0, 4)
            }
        };
        // The second bar starts at 20 + 80 + 20 = 120, so there is a 20-pixel gap after the first
        // bar.
        Canvas.SetLeft(harvestBar, margin + barWidth + spacing);
        Canvas.SetBottom(harvestBar, 30);

        var harvestLabel = new TextBlock
        {
            Text = "—◊ Ψ’¬—◊",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.Parse("#4C566A")),
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = barWidth
        };
        Canvas.SetLeft(harvestLabel, margin + barWidth + spacing);
        Canvas.SetBottom(harvestLabel, 6);

        // Bars and labels go on the canvas in this order, so a later child draws over an earlier
        // one if they overlap.
        canvas.Children.Add(inputBar);
        canvas.Children.Add(inputLabel);
        canvas.Children.Add(harvestBar);
        canvas.Children.Add(harvestLabel);
    }

    /// <summary>
    /// Metric rows use a 260-pixel track and an 8-pixel gap below each row.
    /// </summary>
    private static Control BuildMetricBarRow() => BuildBarRow(260, 8);

    private static Control BuildCostBarRow() => BuildBarRow(CostComparisonChartWidth, 10);

    /// <summary>
    /// Builds one row with a 150-pixel label column, a fixed track column and an auto-sized value
    /// column. Text, tooltip, bar width and opacity all bind by name to Label, Description,
    /// BarWidth, BarOpacity and DisplayValue on the row's data context.
    /// </summary>
    private static Grid BuildBarRow(double trackWidth, double bottomMargin)
    {
        var row = new Grid
        {
            ColumnSpacing = 10,
            Margin = new Thickness(0, 0, 0, bottomMargin)
        };
        row.ColumnDefinitions.Add(new ColumnDefinition(150, GridUnitType.Pixel));
        row.ColumnDefinitions.Add(new ColumnDefinition(trackWidth, GridUnitType.Pixel));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        // MaxWidth matches the 150-pixel column, so long labels end in an ellipsis instead of
        // pushing into the track.
        var label = new TextBlock
        {
            MaxWidth = 150,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(ToolTip.TipProperty, new Binding("Description"));

        // The fill is left-aligned inside the track, so it grows from the left edge as BarWidth
        // increases.
        var fill = new Border
        {
            Height = 16,
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        fill.Bind(Border.WidthProperty, new Binding("BarWidth"));
        // The brushes come from dynamic resources, so they follow resource or theme changes
        // without rebuilding the row.
        fill.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentBrush"));
        fill.Bind(Border.OpacityProperty, new Binding("BarOpacity"));

        var track = new Border
        {
            Width = trackWidth,
            Height = 16,
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = fill
        };
        track.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BackgroundBrush"));
        // The label stays in column 0 by default; only the track and the value text are placed in
        // columns explicitly.
        Grid.SetColumn(track, 1);

        var value = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold
        };
        value.Bind(TextBlock.TextProperty, new Binding("DisplayValue"));
        Grid.SetColumn(value, 2);

        row.Children.Add(label);
        row.Children.Add(track);
        row.Children.Add(value);
        return row;
    }
}
