/*
 * Holds two immutable data shapes for a control panel: one chart bar with its texts, width and
 * opacity, and one row of analysis export data.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace QuateVel.App.Modules
{
    public sealed class ControlPanelChartBarItem
    {
        public string Label { get; init; } = string.Empty;
        public string ShortLabel { get; init; } = string.Empty;
        public string ValueText { get; init; } = string.Empty;
        public double BarWidth { get; init; }
        /// <summary>
        /// When an initializer leaves opacity unset, the bar is fully opaque, while BarWidth
        /// defaults to zero.
        /// </summary>
        public double BarOpacity { get; init; } = 1.0;
    }
    /// <summary>
    /// As a positional record, two rows are equal when all six fields match.
    /// </summary>
    internal sealed record ControlPanelAnalysisExportRow(
        string Section,
        string Metric,
        string Period,
        double Value,
        string Currency,
        string Note);
}
