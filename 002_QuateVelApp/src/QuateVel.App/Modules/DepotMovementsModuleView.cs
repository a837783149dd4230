/*
 * Declares three private option records for this view; each overrides ToString, so text-rendered
 * lists show the display name or label while the selected record still carries its id or value.
 */
using QuateVel.Core.Enums;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace QuateVel.App.Modules;

public partial class DepotMovementsModuleView : UserControl
{
    private sealed record BatchOption(long Id, string DisplayName, string Status)
    {
        public override string ToString() => DisplayName;
    }

    private sealed record DepotOption(long Id, string DisplayName, string Type, bool IsActive)
    {
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Separates the stored Value from the shown Label, letting them differ.
    /// </summary>
    private sealed record OptionItem(string Value, string Label)
    {
        public override string ToString() => Label;
    }
}
