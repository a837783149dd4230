/*
 * Builds each movement list row as a bordered stack of four text lines bound by name to the row
 * item's ProductName, MovementInfo, Quantity and Note, with the quantity formatted by a converter
 * taken from resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using QuateVel.App.ViewModels;

namespace QuateVel.App.Modules;

public partial class DepotMovementsModuleView : UserControl
{
    private FuncDataTemplate<object> CreateMovementItemTemplate()
    {
        return new FuncDataTemplate<object>((item, scope) =>
        {
            // Only the bottom edge has thickness, so stacked rows show a single separator line
            // between them.
            var border = new Border
            {
                Padding = new Thickness(8, 8, 8, 8),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // The brush is looked up dynamically, so it follows changes to the resource after the
            // row is built.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("TableRowBorderBrush"));

            var panel = new StackPanel { Spacing = 2 };
            border.Child = panel;

            var titleText = new TextBlock { FontWeight = FontWeight.SemiBold };
            titleText.Bind(TextBlock.TextProperty, new Binding("ProductName"));
            panel.Children.Add(titleText);

            var infoText = new TextBlock();
            infoText.Bind(TextBlock.TextProperty, new Binding("MovementInfo"));
            panel.Children.Add(infoText);

            var amountText = new TextBlock();
            // The converter is looked up once per built row; if it is missing, the quantity is
            // shown unconverted.
            amountText.Bind(TextBlock.TextProperty, new Binding("Quantity")
            {
                Converter = this.FindResource("NumberDisplayConverter") as IValueConverter,
                ConverterParameter = "2"
            });
            panel.Children.Add(amountText);

            var noteText = new TextBlock { Opacity = 0.75 };
            noteText.Bind(TextBlock.TextProperty, new Binding("Note"));
            panel.Children.Add(noteText);

            return border;
        });
    }
}
