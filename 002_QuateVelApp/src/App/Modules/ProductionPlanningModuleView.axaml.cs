using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Media;
using QuateVel.App.ViewModels;
using QuateVel.Data.Services;

namespace QuateVel.App.Modules;

public partial class ProductionPlanningModuleView : UserControl
{
    private sealed record OptionItem(string Value, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record CustomerLookupOption(long Id, string DisplayName, bool IsAll)
    {
        public override string ToString() => DisplayName;
    }

    private sealed record AreaLookupOption(long Id, string DisplayName, bool IsAll)
    {
        public override string ToString() => DisplayName;
    }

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
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SurfaceMutedBrush"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush"));

        return border;
    });
}
