/*
 * Builds, in code, one table row for a biological agent lot: a bordered ten-column grid of text
 * cells bound to properties of the row's data context. BuildLotRow creates the border and grid,
 * AddCell places each bound TextBlock in its column, and FindConverter resolves value converters
 * by resource key through the supplied service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace QuateVel.App.Modules
{
    partial class BiologicalAgentsModuleView
    {
        private class LotRowTemplate
        {
            public static object BuildLotRow(IServiceProvider provider)
            {
                var row = new Border
                {
                    Padding = new Thickness(12, 10, 12, 10),
                    BorderThickness = new Thickness(0, 0, 0, 1)
                };
                // A dynamic resource binding lets the bottom border brush follow later changes to
                // that resource.
                row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("TableRowBorderBrush"));

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("1.4*,1.2*,1.1*,*,0.9*,*,*,*,1.1*,1.2*"),
                    ColumnSpacing = 10
                };
                row.Child = grid;

                AddCell(grid, 0, new Binding("Name"));
                AddCell(grid, 1, new Binding("Producer"));
                AddCell(grid, 2, new Binding("TargetOrganism"));
                AddCell(grid, 3, new Binding("CompatibilityDistance")
                {
                    Converter = FindConverter(provider, "NumberDisplayConverter"),
                    ConverterParameter = "2"
                });
                AddCell(grid, 4, new Binding("RegistrationNumber"));
                AddCell(grid, 5, new Binding("ExpiresAt")
                {
                    Converter = FindConverter(provider, "DateDisplayConverter"),
                    ConverterParameter = "date"
                });
                AddCell(grid, 6, new Binding("AllowedCrop"));

                var status = AddCell(grid, 7, new Binding("Status"));
                // The same Status value drives both the text and, through a brush converter, the
                // text colour.
                status.Bind(TextBlock.ForegroundProperty, new Binding("Status")
                {
                    Converter = FindConverter(provider, "BiologicalAgentStatusBrushConverter")
                });

                AddCell(grid, 8, new Binding("RawRows"));

                var notes = AddCell(grid, 9, new Binding("Notes"));
                // Only the notes cell wraps; the other cells stay on one line.
                notes.TextWrapping = TextWrapping.Wrap;

                return row;
            }

            private static TextBlock AddCell(Grid grid, int column, IBinding text)
            {
                var cell = new TextBlock();
                grid.Children.Add(cell);
                Grid.SetColumn(cell, column);
                cell.Bind(TextBlock.TextProperty, text);
                return cell;
            }

            private static IValueConverter FindConverter(IServiceProvider provider, string key)
            {
                // The direct cast throws if the resolved resource is not an IValueConverter.
                return (IValueConverter)new StaticResourceExtension(key).ProvideValue(provider);
            }
        }
    }
}
