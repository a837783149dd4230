/*
 * Builds the view's item templates in code: small option records whose ToString supplies the
 * displayed text, a summary-card template, and row builders for plans, plan items and plan events.
 * Each builder makes TextBlocks bound by property path to whatever item the row is given, so those
 * item types must expose the named properties. BoundText is the shared helper that binds, trims
 * and places a text in a grid column.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace QuateVel.App.Modules;

public partial class ProductionPlanningModuleView : UserControl
{
    /// <summary>
    /// ToString returns Label, so a control that shows the item through ToString displays the label
    /// while Value travels with the selection.
    /// </summary>
    private sealed record OptionItem(string Value, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// DisplayName is what ToString shows; Id and IsAll ride along with the selected entry.
    /// </summary>
    private sealed record CustomerLookupOption(long Id, string DisplayName, bool IsAll)
    {
        public override string ToString() => DisplayName;
    }

    private sealed record AreaLookupOption(long Id, string DisplayName, bool IsAll)
    {
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Matches any item type and ignores both parameters, building a fresh card per item whose
    /// bindings resolve against the item's Title, Description, Details and CountText.
    /// </summary>
    private static readonly IDataTemplate SummaryCardTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var panel = new StackPanel { Spacing = 4 };

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(title);

        var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        panel.Children.Add(description);

        var details = new TextBlock();
        details.Bind(TextBlock.TextProperty, new Binding("Details"));
        details.Classes.Add("page-subtitle");
        panel.Children.Add(details);

        var countHint = new TextBlock();
        countHint.Bind(TextBlock.TextProperty, new Binding("CountText"));
        countHint.Classes.Add("count-hint");
        panel.Children.Add(countHint);

        var border = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(12),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Child = panel
        };
        // Brushes come from resource observables, so they are looked up from the border's place in
        // the tree and follow resource changes instead of being fixed at build time.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SurfaceMutedBrush"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush"));

        return border;
    });

    /// <summary>
    /// Ellipsis trimming keeps text inside fixed-width columns; a null format shows the raw value,
    /// and the column setting only matters when the parent is a Grid.
    /// </summary>
    private static TextBlock BoundText(string path, int column, string? stringFormat = null)
    {
        var text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        text.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = stringFormat });
        Grid.SetColumn(text, column);
        return text;
    }

    private static Control BuildPlanRowTemplate()
    {
        var title = BoundText("PlanNo", 0);
        title.FontWeight = FontWeight.SemiBold;
        var name = BoundText("Name", 0);
        var status = BoundText("StatusLabel", 0);
        status.Classes.Add("page-subtitle");
        // An ItemCount of 5 displays as "5 kalem".
        var count = BoundText("ItemCount", 0, "{0} kalem");
        count.Classes.Add("count-hint");

        return new StackPanel { Spacing = 2, Children = { title, name, status, count } };
    }

    private static Control BuildPlanItemRowTemplate()
    {
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("100,120,120,90,88,88,88,96,82,82,90"),
            Children =
            {
                BoundText("PlanNo", 0),
                BoundText("CropName", 1),
                BoundText("VarietyName", 2),
                BoundText("AreaName", 3),
                BoundText("PlannedQuantity", 4, "{0:#,##0.##}"),
                BoundText("PlannedSowingDate", 5),
                BoundText("PlannedTransplantDate", 6),
                BoundText("PlannedHarvestDate", 7),
                BoundText("StatusLabel", 8),
                BoundText("PriorityLabel", 9),
                BoundText("DelayLabel", 10)
            }
        };
    }

    private static Control BuildPlanEventRowTemplate()
    {
        var type = BoundText("EventTypeLabel", 0);
        type.FontWeight = FontWeight.SemiBold;
        var notes = BoundText("Notes", 0);
        // Wrapping lets long notes run onto further lines.
        notes.TextWrapping = TextWrapping.Wrap;
        notes.Classes.Add("page-subtitle");

        return new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { type, BoundText("EventDate", 0) } },
                notes
            }
        };
    }
}
