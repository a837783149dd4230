/*
 * Builds one row of the production-events table in code rather than XAML: an eleven-column grid of
 * text cells inside a bottom-bordered frame. Each cell is bound to a property of the row's data
 * context. BuildEventRow lays out the row and formats dates, times and numbers through converters
 * taken from resources. AddCell places each TextBlock in its column and attaches its binding.
 */
#pragma warning disable CS0436 // generated XAML partial causes benign type-identity warnings
namespace QuateVel.App.Modules
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;

    /// <summary>
    /// View-модуль для отображения списка производственных событий с замерами.
    /// Отдельный UI-блок: показывает события и их метрики.
    /// </summary>
    public partial class ProductionEventsModuleView : Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Строка таблицы событий: одно событие с его замерами.
        /// </summary>
        private Control BuildEventRow()
        {
            // If a resource is missing or is not an IValueConverter, the `as` cast yields null and
            // that binding runs without a custom converter.
            var dateConverter = this.FindResource("DateDisplayConverter") as IValueConverter;
            var numberConverter = this.FindResource("NumberDisplayConverter") as IValueConverter;

            var border = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            // A dynamic-resource binding rather than a fixed brush, so the row border follows
            // later changes to that resource.
            border[!Border.BorderBrushProperty] = new DynamicResourceExtension("TableRowBorderBrush");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("1.3*,1.2*,*,*,*,*,*,*,*,*,2*"),
                ColumnSpacing = 10,
            };
            border.Child = grid;

            AddCell(grid, 0, new Binding("EventTypeName"));
            AddCell(grid, 1, new Binding("ObjectName"));
            // Date and time share one converter; only the parameter string passed to it differs.
            AddCell(grid, 2, new Binding("EventDate") { Converter = dateConverter, ConverterParameter = "date" });
            AddCell(grid, 3, new Binding("EventTime") { Converter = dateConverter, ConverterParameter = "time" });
            AddCell(grid, 4, new Binding("Source"));
            AddCell(grid, 5, new Binding("Operator"));
            AddCell(grid, 6, new Binding("MetricName"));
            // Value and deviation pass the parameter "2" to the same number converter.
            AddCell(grid, 7, new Binding("MetricValue") { Converter = numberConverter, ConverterParameter = "2" });
            AddCell(grid, 8, new Binding("MetricUnit"));
            AddCell(grid, 9, new Binding("Deviation") { Converter = numberConverter, ConverterParameter = "2" });

            var notes = AddCell(grid, 10, new Binding("Notes"));
            // Long notes wrap onto more lines, making the row taller.
            notes.TextWrapping = TextWrapping.Wrap;

            return border;
        }

        private static TextBlock AddCell(Grid grid, int column, Binding binding)
        {
            var cell = new TextBlock();
            grid.Children.Add(cell);
            // Column 0 is the grid's default, so the call is skipped for it.
            if (column > 0)
            {
                Grid.SetColumn(cell, column);
            }
            // The binding has no explicit source, so it resolves against the DataContext the cell
            // inherits from the row.
            cell.Bind(TextBlock.TextProperty, binding);
            return cell;
        }
    }
}
