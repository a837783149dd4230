/*
 * Builds the depot movements screen entirely in code and then binds the named controls to fields
 * that the rest of the class reads. InitializeComponent runs BuildLayout first, which creates
 * every control, registers the interactive ones in a fresh name scope and attaches that scope to
 * the view. Only after that does each FindControl lookup resolve, so the order of those two steps
 * must stay as it is. The layout stacks a title, a filter card, an entry form, a record count,
 * report actions, a period comparison panel, a table header and two side-by-side lists. Button
 * clicks, panel events and list selection are wired to handlers in the rest of the partial class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using QuateVel.App.Controls;
using QuateVel.Data;

namespace QuateVel.App.Modules
{
    public partial class DepotMovementsModuleView : UserControl
    {
        /// <summary>
        /// Each field starts as null! and is filled by InitializeComponent; until then, reading one
        /// gives null even though its type says otherwise.
        /// </summary>
        private ComboBox BatchFilterBox = null!;
        private ComboBox DepotFilterBox = null!;
        private ComboBox BatchBox = null!;
        private ComboBox MovementTypeBox = null!;
        private ComboBox DepotBox = null!;
        private TextBox DateBox = null!;
        private TextBox TimeBox = null!;
        private TextBox AmountBox = null!;
        private TextBox UnitBox = null!;
        private ComboBox SourceDepotBox = null!;
        private ComboBox TargetDepotBox = null!;
        private TextBox ResponsibleBox = null!;
        private TextBox DocumentNoBox = null!;
        private TextBox DescriptionBox = null!;
        private ComboBox StatusBox = null!;
        private TextBlock MovementCountText = null!;
        private ComparisonSummaryPanel ComparisonPanel = null!;
        private ListBox MovementsListBox = null!;
        private TextBlock StockSummaryText = null!;
        private TextBlock BatchTotalStockText = null!;
        private ListBox StockSummaryListBox = null!;

        /// <summary>
        /// Fills every field by name after the layout exists. FindControl searches the name scope
        /// that BuildLayout attaches to this view, so calling it before BuildLayout would find
        /// nothing. The ! would then hide that, and the fields would stay null.
        /// </summary>
        private void InitializeComponent()
        {
            BuildLayout();
            BatchFilterBox = this.FindControl<ComboBox>("BatchFilterBox")!;
            DepotFilterBox = this.FindControl<ComboBox>("DepotFilterBox")!;
            BatchBox = this.FindControl<ComboBox>("BatchBox")!;
            MovementTypeBox = this.FindControl<ComboBox>("MovementTypeBox")!;
            DepotBox = this.FindControl<ComboBox>("DepotBox")!;
            DateBox = this.FindControl<TextBox>("DateBox")!;
            TimeBox = this.FindControl<TextBox>("TimeBox")!;
            AmountBox = this.FindControl<TextBox>("AmountBox")!;
            UnitBox = this.FindControl<TextBox>("UnitBox")!;
            SourceDepotBox = this.FindControl<ComboBox>("SourceDepotBox")!;
            TargetDepotBox = this.FindControl<ComboBox>("TargetDepotBox")!;
            ResponsibleBox = this.FindControl<TextBox>("ResponsibleBox")!;
            DocumentNoBox = this.FindControl<TextBox>("DocumentNoBox")!;
            DescriptionBox = this.FindControl<TextBox>("DescriptionBox")!;
            StatusBox = this.FindControl<ComboBox>("StatusBox")!;
            MovementCountText = this.FindControl<TextBlock>("MovementCountText")!;
            ComparisonPanel = this.FindControl<ComparisonSummaryPanel>("ComparisonPanel")!;
            MovementsListBox = this.FindControl<ListBox>("MovementsListBox")!;
            StockSummaryText = this.FindControl<TextBlock>("StockSummaryText")!;
            BatchTotalStockText = this.FindControl<TextBlock>("BatchTotalStockText")!;
            StockSummaryListBox = this.FindControl<ListBox>("StockSummaryListBox")!;
        }

        /// <summary>
        /// Creates the whole control tree and sets it as Content. The names passed to Register are
        /// the same strings that InitializeComponent looks up, so renaming one side alone leaves
        /// that field null.
        /// </summary>
        private void BuildLayout()
        {
            // The scope collects every registered name and is attached to this view only at the
            // end of the method, after all controls are added.
            var nameScope = new NameScope();

            // Sets the control's Name and records it in the shared scope, then returns the same
            // instance so it can be nested inside Place or an initializer. Each name has to be
            // unique within this scope.
            T Register<T>(T control, string name) where T : Control
            {
                control.Name = name;
                nameScope.Register(name, control);
                return control;
            }

            // Stretching the view lets the final star row of the root grid take up whatever height
            // is left over.
            VerticalAlignment = VerticalAlignment.Stretch;

            // Eight rows: seven Auto rows for the title, filter card, entry card, record count,
            // report actions, comparison panel and table header, then one star row that holds the
            // two lists and absorbs the remaining height.
            var rootGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,*"),
                MinWidth = 1040
            };
            // The title TextBlock added next sets no row, so it sits in row 0 by default.
            Content = rootGrid;

            rootGrid.Children.Add(new TextBlock
            {
                Text = "Depo Hareketleri",
                FontSize = 22,
                FontWeight = FontWeight.SemiBold
            });

            // Filter card
            var filterCard = new Border
            {
                Margin = new Thickness(0, 12, 0, 12),
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1)
            };
            // The border colour comes from a dynamic resource, so it follows any change to the
            // BorderBrush resource instead of being fixed once.
            BindBorderBrush(filterCard);
            Grid.SetRow(filterCard, 1);
            rootGrid.Children.Add(filterCard);

            // Two star columns take the filter boxes. The Auto column holds only the filter
            // button, in row 1 beside the boxes.
            var filterGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,2*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = 10,
                RowSpacing = 8
            };
            filterCard.Child = filterGrid;

            // Place takes (control, row, column), so labels go in row 0 and their boxes directly
            // beneath them in row 1.
            filterGrid.Children.Add(CreateLabel("Parti Filtresi", 0, 0));
            filterGrid.Children.Add(CreateLabel("Depo Filtresi", 0, 1));
            filterGrid.Children.Add(Place(Register(new ComboBox(), "BatchFilterBox"), 1, 0));
            filterGrid.Children.Add(Place(Register(new ComboBox(), "DepotFilterBox"), 1, 1));

            var filterButton = new Button
            {
                Content = "Filtrele",
                Padding = new Thickness(18, 8, 18, 8)
            };
            filterButton.Click += ApplyFilters_Click;
            filterGrid.Children.Add(Place(filterButton, 1, 2));

            // Entry card
            var entryCard = new Border
            {
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1)
            };
            BindBorderBrush(entryCard);
            Grid.SetRow(entryCard, 2);
            rootGrid.Children.Add(entryCard);

            // Fifteen columns: the first twelve hold label/input pairs, and the last three Auto
            // columns are spanned by the action button panel.
            var entryGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,1.5*,1.2*,*,*,*,*,1.2*,1.2*,1.2*,1.2*,1.5*,Auto,Auto,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                ColumnSpacing = 10,
                RowSpacing = 8
            };
            entryCard.Child = entryGrid;

            // Each label in row 0 sits above its input in row 1 of the same column, from column 0
            // to column 11.
            entryGrid.Children.Add(CreateLabel("Parti", 0, 0));
            entryGrid.Children.Add(CreateLabel("Hareket Türü", 0, 1));
            entryGrid.Children.Add(CreateLabel("Depo", 0, 2));
            entryGrid.Children.Add(CreateLabel("Tarih", 0, 3));
            entryGrid.Children.Add(CreateLabel("Saat", 0, 4));
            entryGrid.Children.Add(CreateLabel("Miktar", 0, 5));
            entryGrid.Children.Add(CreateLabel("Birim", 0, 6));
            entryGrid.Children.Add(CreateLabel("Kaynak Depo", 0, 7));
            entryGrid.Children.Add(CreateLabel("Hedef Depo", 0, 8));
            entryGrid.Children.Add(CreateLabel("Sorumlu", 0, 9));
            entryGrid.Children.Add(CreateLabel("Belge No", 0, 10));
            entryGrid.Children.Add(CreateLabel("Açıklama", 0, 11));

            entryGrid.Children.Add(Place(Register(new ComboBox(), "BatchBox"), 1, 0));
            entryGrid.Children.Add(Place(Register(new ComboBox(), "MovementTypeBox"), 1, 1));
            entryGrid.Children.Add(Place(Register(new ComboBox(), "DepotBox"), 1, 2));
            entryGrid.Children.Add(Place(Register(new TextBox(), "DateBox"), 1, 3));
            entryGrid.Children.Add(Place(Register(new TextBox(), "TimeBox"), 1, 4));
            entryGrid.Children.Add(Place(Register(new TextBox(), "AmountBox"), 1, 5));
            entryGrid.Children.Add(Place(Register(new TextBox(), "UnitBox"), 1, 6));
            entryGrid.Children.Add(Place(Register(new ComboBox(), "SourceDepotBox"), 1, 7));
            entryGrid.Children.Add(Place(Register(new ComboBox(), "TargetDepotBox"), 1, 8));
            entryGrid.Children.Add(Place(Register(new TextBox(), "ResponsibleBox"), 1, 9));
            entryGrid.Children.Add(Place(Register(new TextBox(), "DocumentNoBox"), 1, 10));
            entryGrid.Children.Add(Place(Register(new TextBox(), "DescriptionBox"), 1, 11));

            // The status label goes in row 2 and its box in row 3, both in column 0, below the
            // batch field.
            entryGrid.Children.Add(CreateLabel("Durum", 2, 0));

            // The status box gets its three items here, in a fixed order. No other box in this
            // file is given items.
            var statusBox = Register(new ComboBox(), "StatusBox");
            statusBox.Items.Add(new ComboBoxItem { Content = "Taslak" });
            statusBox.Items.Add(new ComboBoxItem { Content = "Kesin" });
            statusBox.Items.Add(new ComboBoxItem { Content = "İptal" });
            entryGrid.Children.Add(Place(statusBox, 3, 0));

            var actionPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8
            };
            // Row 3, columns 12–14: this puts the buttons on the same line as the status box,
            // pushed to the right edge of the entry card.
            Grid.SetRow(actionPanel, 3);
            Grid.SetColumn(actionPanel, 12);
            Grid.SetColumnSpan(actionPanel, 3);
            entryGrid.Children.Add(actionPanel);

            var saveButton = new Button
            {
                Content = "Kaydet",
                Padding = new Thickness(18, 8, 18, 8)
            };
            saveButton.Click += SaveMovement_Click;
            actionPanel.Children.Add(saveButton);

            var newButton = new Button
            {
                Content = "Yeni",
                Padding = new Thickness(18, 8, 18, 8)
            };
            // The secondary-button and danger-button classes only mark the buttons for style
            // selectors; they change nothing about the click handling.
            newButton.Classes.Add("secondary-button");
            newButton.Click += NewMovement_Click;
            actionPanel.Children.Add(newButton);

            var deleteButton = new Button
            {
                Content = "Sil",
                Padding = new Thickness(18, 8, 18, 8)
            };
            deleteButton.Classes.Add("danger-button");
            deleteButton.Click += DeleteMovement_Click;
            actionPanel.Children.Add(deleteButton);

            // Record count
            var movementCountText = Register(new TextBlock
            {
                Margin = new Thickness(0, 0, 0, 8),
                Text = "Kayıt yok.",
                Opacity = 0.75
            }, "MovementCountText");
            Grid.SetRow(movementCountText, 3);
            rootGrid.Children.Add(movementCountText);

            // Report actions
            var reportActions = new ReportActionsPanel();
            // The report panel raises separate Excel, PDF and print events, and each one is routed
            // to its own handler.
            Grid.SetRow(reportActions, 4);
            reportActions.ExcelRequested += ExportExcel_Click;
            reportActions.PdfRequested += ExportPdf_Click;
            reportActions.PrintRequested += PrintReport_Click;
            rootGrid.Children.Add(reportActions);

            // Period comparison
            var comparisonPanel = Register(new ComparisonSummaryPanel(), "ComparisonPanel");
            Grid.SetRow(comparisonPanel, 5);
            comparisonPanel.PeriodChanged += ComparisonPanel_PeriodChanged;
            rootGrid.Children.Add(comparisonPanel);

            // Table header
            var headerCard = new Border
            {
                Padding = new Thickness(10, 8, 10, 8)
            };
            headerCard.Classes.Add("table-header-card");
            Grid.SetRow(headerCard, 6);
            rootGrid.Children.Add(headerCard);

            // Ten columns, one per header string below, using the same column string that the
            // movements row template receives.
            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("1.5*,1.2*,1.2*,*,*,*,*,1.5*,1.5*,2*"),
                ColumnSpacing = 10
            };
            headerCard.Child = headerGrid;

            string[] headers = { "Parti", "Tür", "Depo", "Tarih", "Saat", "Miktar", "Birim", "Kaynak", "Hedef", "Açıklama" };
            // Each header TextBlock goes into the column that matches its index in the array.
            for (var column = 0; column < headers.Length; column++)
            {
                var header = new TextBlock { Text = headers[column] };
                header.Classes.Add("table-header-text");
                Grid.SetColumn(header, column);
                headerGrid.Children.Add(header);
            }

            // Lists
            var listsGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,1.2*"),
                ColumnSpacing = 12
            };
            Grid.SetRow(listsGrid, 7);
            rootGrid.Children.Add(listsGrid);

            // MinHeight keeps the movements list at least 260 tall even when the star row has
            // little room.
            var movementsBorder = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                MinHeight = 260
            };
            BindBorderBrush(movementsBorder);
            listsGrid.Children.Add(movementsBorder);

            var movementsListBox = Register(new ListBox
            {
                Background = Brushes.Transparent,
                ItemTemplate = new FuncDataTemplate<DepotMovementRow>((_, _) => CreateTemplateRow(
                    "1.5*,1.2*,1.2*,*,*,*,*,1.5*,1.5*,2*",
                    "PartiNo", "HareketTuruGorunen", "DepoAd", "Tarih", "Saat",
                    "Miktar", "Birim", "KaynakDepoAd", "HedefDepoAd", "Aciklama"))
            }, "MovementsListBox");
            // Selecting a row in the list is the only way this layout reports the chosen movement
            // back to the class.
            movementsListBox.SelectionChanged += MovementsListBox_SelectionChanged;
            movementsBorder.Child = movementsListBox;

            var summaryBorder = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12)
            };
            BindBorderBrush(summaryBorder);
            Grid.SetColumn(summaryBorder, 1);
            listsGrid.Children.Add(summaryBorder);

            // Three Auto rows for the heading, the stock text and the batch total, then a star row
            // so the summary list fills the rest.
            var summaryGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*")
            };
            summaryBorder.Child = summaryGrid;

            summaryGrid.Children.Add(new TextBlock
            {
                Text = "Stok Özeti",
                FontWeight = FontWeight.SemiBold
            });

            var stockSummaryText = Register(new TextBlock
            {
                Margin = new Thickness(0, 8, 0, 4),
                Text = "Stok yok.",
                Opacity = 0.75
            }, "StockSummaryText");
            Grid.SetRow(stockSummaryText, 1);
            summaryGrid.Children.Add(stockSummaryText);

            // Starts empty and wraps, so a long text can grow to several lines without widening
            // the summary column.
            var batchTotalStockText = Register(new TextBlock
            {
                Margin = new Thickness(0, 0, 0, 8),
                Text = "",
                Opacity = 0.75,
                TextWrapping = TextWrapping.Wrap
            }, "BatchTotalStockText");
            Grid.SetRow(batchTotalStockText, 2);
            summaryGrid.Children.Add(batchTotalStockText);

            var stockSummaryListBox = Register(new ListBox
            {
                Background = Brushes.Transparent,
                ItemTemplate = new FuncDataTemplate<DepotStockSummaryRow>((_, _) => CreateTemplateRow(
                    "2*,*,*,*,1.5*",
                    "PartiNo", "DepoAd", "StokMiktari", "Birim"))
            }, "StockSummaryListBox");
            Grid.SetRow(stockSummaryListBox, 3);
            summaryGrid.Children.Add(stockSummaryListBox);

            // Attaching the scope is what lets FindControl in InitializeComponent resolve the
            // registered names. Complete runs only after every Register call.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Shared by all four bordered cards so they take their border colour from the same
        /// resource key.
        /// </summary>
        private static void BindBorderBrush(Border border)
        {
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush"));
        }

        /// <summary>
        /// Builds a plain unstyled TextBlock label and hands it to Place to set its cell.
        /// </summary>
        private static TextBlock CreateLabel(string text, int row, int column)
        {
            return Place(new TextBlock { Text = text }, row, column);
        }

        /// <summary>
        /// Sets the Grid row and column attached properties and returns the same control, so it can
        /// be added in a single expression. It does not add the control to any grid.
        /// </summary>
        private static T Place<T>(T control, int row, int column) where T : Control
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            return control;
        }

        /// <summary>
        /// Builds one grid with the given column string and one TextBlock per binding path. Path i
        /// is bound to the Text of the cell in column i, so the order of the paths decides which
        /// column each value appears in.
        /// </summary>
        private static Grid CreateTemplateRow(string columns, params string[] bindingPaths)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(columns),
                ColumnSpacing = 10
            };

            for (var column = 0; column < bindingPaths.Length; column++)
            {
                var cell = new TextBlock();
                // The binding has no source of its own, so it reads from the DataContext that the
                // list item gives the row.
                cell.Bind(TextBlock.TextProperty, new Binding(bindingPaths[column]));
                cell.Classes.Add("table-body-text");
                Grid.SetColumn(cell, column);
                grid.Children.Add(cell);
            }

            return grid;
        }
    }
}
