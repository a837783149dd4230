/*
 * Builds the production planning screen in code and wires its buttons, list selections and report
 * actions to this class's handlers. InitializeComponent creates each control, keeps the ones other
 * code reads in the fields below, and names them in one NameScope. The page stacks eight rows,
 * ending in the plans, items and detail columns that take the leftover height. The fields stay
 * null until InitializeComponent runs, so it must be called first.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using QuateVel.App.Controls;
using QuateVel.Data;
using ClosedXML.Excel;

namespace QuateVel.App.Modules;

public partial class ProductionPlanningModuleView : UserControl
{
    /// <summary>
    /// Each summary figure starts at "0", and capacity starts at "%0", when the layout is built.
    /// </summary>
    private TextBlock ActivePlansSummaryText = null!;
    private TextBlock DelayedItemsSummaryText = null!;
    private TextBlock ShipmentSummaryText = null!;
    private TextBlock CapacitySummaryText = null!;
    private TextBlock TotalQuantitySummaryText = null!;

    private ComboBox StatusFilterBox = null!;
    private TextBox CropFilterBox = null!;
    private TextBox VarietyFilterBox = null!;
    private ComboBox AreaFilterBox = null!;
    /// <summary>
    /// Date inputs are plain text boxes; the "dd.MM.yyyy" watermark only hints the format, and
    /// nothing here parses it.
    /// </summary>
    private TextBox DateFromFilterBox = null!;
    private TextBox DateToFilterBox = null!;
    private ComboBox CustomerFilterBox = null!;
    private ComboBox PriorityFilterBox = null!;

    private TextBox PlanNoBox = null!;
    private TextBox PlanNameBox = null!;
    private TextBox SeasonBox = null!;
    private TextBox PlanNotesBox = null!;
    private ComboBox PlanCustomerBox = null!;
    private TextBox PlanStartDateBox = null!;
    private TextBox PlanEndDateBox = null!;
    private ComboBox PlanStatusBox = null!;
    private Button SavePlanButton = null!;

    private TextBox CropNameBox = null!;
    private TextBox VarietyNameBox = null!;
    private ComboBox SourceTypeBox = null!;
    private ComboBox PlanAreaBox = null!;
    private TextBox PlannedQuantityBox = null!;
    private TextBox UnitBox = null!;
    private TextBox PlannedSowingDateBox = null!;
    private TextBox PlannedGerminationDateBox = null!;
    private TextBox PlannedTransplantDateBox = null!;
    private TextBox PlannedHarvestDateBox = null!;
    private TextBox PlannedShipmentDateBox = null!;
    private ComboBox ItemStatusBox = null!;
    private TextBox ActualQuantityBox = null!;
    private TextBox WasteQuantityBox = null!;
    private ComboBox ItemPriorityBox = null!;
    private TextBox PlanItemNotesBox = null!;
    private Button SavePlanItemButton = null!;

    private ListBox TodayTasksListBox = null!;
    private ListBox NextTasksListBox = null!;
    private ListBox DelayedTasksListBox = null!;

    private TextBlock PlansCountText = null!;
    private ListBox PlansListBox = null!;
    private TextBlock PlanItemsCountText = null!;
    private ListBox PlanItemsListBox = null!;

    private TextBlock DetailTitleText = null!;
    private TextBlock DetailTimelineText = null!;
    private TextBlock DetailQuantityText = null!;
    private TextBlock DetailActualText = null!;
    private TextBlock DetailFireText = null!;
    private TextBlock DetailDelayText = null!;
    private TextBlock DetailWarningsText = null!;
    private ListBox PlanEventsListBox = null!;
    private TextBlock DetailNotesText = null!;

    /// <summary>
    /// Register names a control in the scope and Place sets its grid cell; both return the control,
    /// so calls can nest. The scope is attached and completed only after Content is set, once every
    /// named control is registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        T Register<T>(T control, string name) where T : Control
        {
            control.Name = name;
            nameScope.Register(name, control);
            return control;
        }

        T Place<T>(T control, int row, int column) where T : Control
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            return control;
        }

        Border Card(double padding)
        {
            var card = new Border { Padding = new Thickness(padding) };
            card.Classes.Add("panel-card");
            return card;
        }

        TextBlock FieldLabel(string text, int row, int column)
        {
            var label = new TextBlock { Text = text };
            label.Classes.Add("field-label");
            return Place(label, row, column);
        }

        TextBlock SectionTitle(string text)
        {
            var title = new TextBlock { Text = text };
            title.Classes.Add("page-title");
            title.FontSize = 18;
            return title;
        }

        TextBlock HeaderText(string text, int column)
        {
            var header = new TextBlock { Text = text };
            header.Classes.Add("table-header-text");
            Grid.SetColumn(header, column);
            return header;
        }

        Button ActionButton(string text, string styleClass, EventHandler<RoutedEventArgs> handler)
        {
            var button = new Button { Content = text };
            button.Classes.Add(styleClass);
            button.Padding = new Thickness(18, 8, 18, 8);
            button.Click += handler;
            return button;
        }

        TextBlock SummaryValue(string name, string text)
        {
            return Register(new TextBlock { Text = text, FontSize = 24, FontWeight = FontWeight.SemiBold }, name);
        }

        Border SummaryCard(string caption, TextBlock value, int column)
        {
            var card = Card(14);
            Grid.SetColumn(card, column);
            card.Bind(Border.BackgroundProperty, card.GetResourceObservable("SurfaceMutedBrush"));
            var captionText = new TextBlock { Text = caption };
            captionText.Classes.Add("page-subtitle");
            card.Child = new StackPanel { Spacing = 4, Children = { captionText, value } };
            return card;
        }

        TextBox DateBox(string name, int row, int column)
        {
            return Place(Register(new TextBox { Watermark = "dd.MM.yyyy" }, name), row, column);
        }

        // Header
        var pageTitle = new TextBlock { Text = "Üretim Planlama" };
        pageTitle.Classes.Add("page-title");
        pageTitle.FontSize = 20;
        var pageSubtitle = new TextBlock { Text = "Talep, kapasite ve tarihlere göre üretim akışını önceden planlayın." };
        pageSubtitle.Classes.Add("page-subtitle");
        var header = new StackPanel { Spacing = 4, Children = { pageTitle, pageSubtitle } };
        Grid.SetRow(header, 0);

        // Summary cards
        ActivePlansSummaryText = SummaryValue("ActivePlansSummaryText", "0");
        DelayedItemsSummaryText = SummaryValue("DelayedItemsSummaryText", "0");
        ShipmentSummaryText = SummaryValue("ShipmentSummaryText", "0");
        CapacitySummaryText = SummaryValue("CapacitySummaryText", "%0");
        TotalQuantitySummaryText = SummaryValue("TotalQuantitySummaryText", "0");

        var summaryCard = Card(18);
        Grid.SetRow(summaryCard, 1);
        summaryCard.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*"),
            ColumnSpacing = 12,
            Children =
            {
                SummaryCard("Aktif Plan Sayısı", ActivePlansSummaryText, 0),
                SummaryCard("Geciken Plan Kalemi", DelayedItemsSummaryText, 1),
                SummaryCard("Bu Ay Sevkiyat Bekleyen", ShipmentSummaryText, 2),
                SummaryCard("Kullanılan Kapasite %", CapacitySummaryText, 3),
                SummaryCard("Planlanan Toplam Miktar", TotalQuantitySummaryText, 4)
            }
        };

        // Filters
        StatusFilterBox = Place(Register(new ComboBox { MinWidth = 150 }, "StatusFilterBox"), 0, 1);
        CropFilterBox = Place(Register(new TextBox { Watermark = "Ürün ara" }, "CropFilterBox"), 0, 3);
        VarietyFilterBox = Place(Register(new TextBox { MinWidth = 120, Watermark = "Çeşit ara" }, "VarietyFilterBox"), 0, 5);
        AreaFilterBox = Place(Register(new ComboBox { MinWidth = 170 }, "AreaFilterBox"), 0, 7);
        DateFromFilterBox = DateBox("DateFromFilterBox", 1, 1);
        DateToFilterBox = DateBox("DateToFilterBox", 1, 3);
        CustomerFilterBox = Place(Register(new ComboBox { MinWidth = 170 }, "CustomerFilterBox"), 1, 5);
        PriorityFilterBox = Place(Register(new ComboBox { MinWidth = 150 }, "PriorityFilterBox"), 1, 7);

        var applyFiltersButton = Place(ActionButton("Filtrele", "secondary-button", ApplyFilters_Click), 0, 9);
        Grid.SetRowSpan(applyFiltersButton, 2);
        applyFiltersButton.VerticalAlignment = VerticalAlignment.Center;
        var clearFiltersButton = Place(ActionButton("Temizle", "secondary-button", ClearFilters_Click), 0, 10);
        Grid.SetRowSpan(clearFiltersButton, 2);
        clearFiltersButton.VerticalAlignment = VerticalAlignment.Center;

        var filterCard = Card(18);
        Grid.SetRow(filterCard, 2);
        filterCard.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*,Auto,Auto,*,Auto,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 8,
            Children =
            {
                FieldLabel("Durum", 0, 0),
                StatusFilterBox,
                FieldLabel("Ürün", 0, 2),
                CropFilterBox,
                FieldLabel("Çeşit", 0, 4),
                VarietyFilterBox,
                FieldLabel("Alan / Sera", 0, 6),
                AreaFilterBox,
                FieldLabel("Başlangıç", 1, 0),
                DateFromFilterBox,
                FieldLabel("Bitiş", 1, 2),
                DateToFilterBox,
                FieldLabel("Müşteri", 1, 4),
                CustomerFilterBox,
                FieldLabel("Öncelik", 1, 6),
                PriorityFilterBox,
                applyFiltersButton,
                clearFiltersButton
            }
        };

        // Plan header
        PlanNoBox = Place(Register(new TextBox { IsReadOnly = true }, "PlanNoBox"), 0, 1);
        PlanNameBox = Place(Register(new TextBox(), "PlanNameBox"), 1, 1);
        SeasonBox = Place(Register(new TextBox(), "SeasonBox"), 2, 1);
        PlanNotesBox = Place(Register(new TextBox
        {
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            MinHeight = 74
        }, "PlanNotesBox"), 3, 1);

        var planInfoCard = Card(18);
        planInfoCard.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 8,
            Children =
            {
                FieldLabel("Plan No", 0, 0),
                PlanNoBox,
                FieldLabel("Plan Adı", 1, 0),
                PlanNameBox,
                FieldLabel("Sezon", 2, 0),
                SeasonBox,
                FieldLabel("Notlar", 3, 0),
                PlanNotesBox
            }
        };

        PlanCustomerBox = Place(Register(new ComboBox { MinWidth = 180 }, "PlanCustomerBox"), 0, 1);
        PlanStartDateBox = DateBox("PlanStartDateBox", 0, 3);
        PlanEndDateBox = DateBox("PlanEndDateBox", 0, 5);
        PlanStatusBox = Place(Register(new ComboBox { MinWidth = 130 }, "PlanStatusBox"), 0, 7);
        SavePlanButton = Place(Register(ActionButton("Planı Kaydet", "primary-button", SavePlan_Click), "SavePlanButton"), 1, 1);

        var planActionsCard = Card(18);
        Grid.SetColumn(planActionsCard, 1);
        planActionsCard.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*,Auto,*,Auto,Auto,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 8,
            Children =
            {
                FieldLabel("Müşteri", 0, 0),
                PlanCustomerBox,
                FieldLabel("Başlangıç Tarihi", 0, 2),
                PlanStartDateBox,
                FieldLabel("Bitiş Tarihi", 0, 4),
                PlanEndDateBox,
                FieldLabel("Durum", 0, 6),
                PlanStatusBox,
                Place(ActionButton("Yeni Plan", "secondary-button", NewPlan_Click), 1, 0),
                SavePlanButton,
                Place(ActionButton("Planı Aktifleştir", "secondary-button", ActivatePlan_Click), 1, 2),
                Place(ActionButton("Tamamlandı İşaretle", "secondary-button", CompletePlan_Click), 1, 3),
                Place(ActionButton("İptal Et", "danger-button", CancelPlan_Click), 1, 4),
                Place(ActionButton("Planı Sil", "danger-button", DeletePlan_Click), 1, 5)
            }
        };

        var planRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.2*,1.8*"),
            ColumnSpacing = 12,
            Children = { planInfoCard, planActionsCard }
        };
        Grid.SetRow(planRow, 3);

        // Plan item editor
        CropNameBox = Place(Register(new TextBox(), "CropNameBox"), 0, 1);
        VarietyNameBox = Place(Register(new TextBox(), "VarietyNameBox"), 0, 3);
        SourceTypeBox = Place(Register(new ComboBox(), "SourceTypeBox"), 0, 5);
        PlanAreaBox = Place(Register(new ComboBox(), "PlanAreaBox"), 0, 7);
        PlannedQuantityBox = Place(Register(new TextBox(), "PlannedQuantityBox"), 0, 9);
        UnitBox = Place(Register(new TextBox { MinWidth = 100 }, "UnitBox"), 0, 11);
        PlannedSowingDateBox = DateBox("PlannedSowingDateBox", 1, 1);
        PlannedGerminationDateBox = DateBox("PlannedGerminationDateBox", 1, 3);
        PlannedTransplantDateBox = DateBox("PlannedTransplantDateBox", 1, 5);
        PlannedHarvestDateBox = DateBox("PlannedHarvestDateBox", 1, 7);
        PlannedShipmentDateBox = DateBox("PlannedShipmentDateBox", 1, 9);
        ItemStatusBox = Place(Register(new ComboBox(), "ItemStatusBox"), 1, 11);
        ActualQuantityBox = Place(Register(new TextBox(), "ActualQuantityBox"), 2, 1);
        WasteQuantityBox = Place(Register(new TextBox(), "WasteQuantityBox"), 2, 3);
        ItemPriorityBox = Place(Register(new ComboBox(), "ItemPriorityBox"), 2, 5);
        PlanItemNotesBox = Place(Register(new TextBox(), "PlanItemNotesBox"), 2, 7);
        Grid.SetColumnSpan(PlanItemNotesBox, 5);
        SavePlanItemButton = Register(ActionButton("Plan Kalemi Ekle", "primary-button", SavePlanItem_Click), "SavePlanItemButton");

        var itemActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                ActionButton("Temizle", "secondary-button", NewPlanItem_Click),
                SavePlanItemButton,
                ActionButton("Plan Kalemini Sil", "danger-button", DeletePlanItem_Click),
                ActionButton("Üretim Olayı Oluştur", "secondary-button", CreateProductionEvent_Click)
            }
        };
        Grid.SetRow(itemActions, 3);
        Grid.SetColumnSpan(itemActions, 12);

        var itemEditorCard = Card(18);
        Grid.SetRow(itemEditorCard, 4);
        itemEditorCard.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*,Auto,*,Auto,*,Auto,*,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 8,
            Children =
            {
                FieldLabel("Ürün", 0, 0),
                CropNameBox,
                FieldLabel("Çeşit", 0, 2),
                VarietyNameBox,
                FieldLabel("Kaynak Türü", 0, 4),
                SourceTypeBox,
                FieldLabel("Alan", 0, 6),
                PlanAreaBox,
                FieldLabel("Planlanan Miktar", 0, 8),
                PlannedQuantityBox,
                FieldLabel("Birim", 0, 10),
                UnitBox,
                FieldLabel("Ekim", 1, 0),
                PlannedSowingDateBox,
                FieldLabel("Çimlenme", 1, 2),
                PlannedGerminationDateBox,
                FieldLabel("Şaşırtma", 1, 4),
                PlannedTransplantDateBox,
                FieldLabel("Hasat", 1, 6),
                PlannedHarvestDateBox,
                FieldLabel("Sevkiyat", 1, 8),
                PlannedShipmentDateBox,
                FieldLabel("Durum", 1, 10),
                ItemStatusBox,
                FieldLabel("Gerçekleşen", 2, 0),
                ActualQuantityBox,
                FieldLabel("Fire", 2, 2),
                WasteQuantityBox,
                FieldLabel("Öncelik", 2, 4),
                ItemPriorityBox,
                FieldLabel("Notlar", 2, 6),
                PlanItemNotesBox,
                itemActions
            }
        };

        // Task lists
        TodayTasksListBox = Register(new ListBox(), "TodayTasksListBox");
        NextTasksListBox = Register(new ListBox(), "NextTasksListBox");
        DelayedTasksListBox = Register(new ListBox(), "DelayedTasksListBox");

        var todayPanel = new StackPanel { Spacing = 8, Children = { SectionTitle("Bugün Yapılacak"), TodayTasksListBox } };
        var nextPanel = new StackPanel { Spacing = 8, Children = { SectionTitle("3 Gün İçinde"), NextTasksListBox } };
        Grid.SetColumn(nextPanel, 1);
        var delayedPanel = new StackPanel { Spacing = 8, Children = { SectionTitle("Gecikenler"), DelayedTasksListBox } };
        Grid.SetColumn(delayedPanel, 2);

        var tasksCard = Card(18);
        Grid.SetRow(tasksCard, 5);
        tasksCard.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            ColumnSpacing = 12,
            Children = { todayPanel, nextPanel, delayedPanel }
        };

        // Report actions
        var reportActions = new ReportActionsPanel();
        Grid.SetRow(reportActions, 6);
        reportActions.ExcelRequested += ExportExcel_Click;
        reportActions.PdfRequested += ExportPdf_Click;
        reportActions.PrintRequested += PrintReport_Click;

        // Plans list
        PlansCountText = Place(Register(new TextBlock { Text = "Plan yok." }, "PlansCountText"), 1, 0);
        PlansCountText.Classes.Add("count-hint");
        PlansListBox = Place(Register(new ListBox(), "PlansListBox"), 2, 0);
        PlansListBox.SelectionChanged += PlansListBox_SelectionChanged;
        PlansListBox.ItemTemplate = new FuncDataTemplate<ProductionPlanRow>((_, _) => BuildPlanRowTemplate());

        var plansCard = Card(14);
        plansCard.Child = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            RowSpacing = 8,
            Children = { SectionTitle("Planlar"), PlansCountText, PlansListBox }
        };

        // Plan items table
        PlanItemsCountText = Place(Register(new TextBlock { Text = "Kayıt yok." }, "PlanItemsCountText"), 1, 0);
        PlanItemsCountText.Classes.Add("count-hint");

        var tableHeader = new Border { Padding = new Thickness(10, 8, 10, 8) };
        tableHeader.Classes.Add("table-header-card");
        tableHeader.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("100,120,120,90,88,88,88,96,82,82,90"),
            Children =
            {
                HeaderText("Plan No", 0),
                HeaderText("Ürün", 1),
                HeaderText("Çeşit", 2),
                HeaderText("Alan", 3),
                HeaderText("Miktar", 4),
                HeaderText("Ekim", 5),
                HeaderText("Şaşırtma", 6),
                HeaderText("Hasat/Sevk", 7),
                HeaderText("Durum", 8),
                HeaderText("Öncelik", 9),
                HeaderText("Gecikme", 10)
            }
        };

        PlanItemsListBox = Register(new ListBox(), "PlanItemsListBox");
        PlanItemsListBox.SelectionChanged += PlanItemsListBox_SelectionChanged;
        PlanItemsListBox.ItemTemplate = new FuncDataTemplate<ProductionPlanItemRow>((_, _) => BuildPlanItemRowTemplate());

        var tableShell = new Border { Child = PlanItemsListBox };
        tableShell.Classes.Add("table-shell");
        Grid.SetRow(tableShell, 1);

        var planItemsTable = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 6,
            Children = { tableHeader, tableShell }
        };
        Grid.SetRow(planItemsTable, 2);

        var planItemsCard = Card(14);
        Grid.SetColumn(planItemsCard, 1);
        planItemsCard.Child = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            RowSpacing = 8,
            Children = { SectionTitle("Plan Kalemleri"), PlanItemsCountText, planItemsTable }
        };

        // Detail panel
        DetailTitleText = Place(Register(new TextBlock
        {
            Text = "Seçili plan kalemi yok.",
            FontWeight = FontWeight.SemiBold
        }, "DetailTitleText"), 1, 0);
        DetailTimelineText = Place(Register(new TextBlock { TextWrapping = TextWrapping.Wrap }, "DetailTimelineText"), 2, 0);
        DetailTimelineText.Classes.Add("page-subtitle");
        DetailQuantityText = Place(Register(new TextBlock { TextWrapping = TextWrapping.Wrap }, "DetailQuantityText"), 3, 0);
        DetailActualText = Place(Register(new TextBlock { TextWrapping = TextWrapping.Wrap }, "DetailActualText"), 4, 0);
        DetailFireText = Place(Register(new TextBlock { TextWrapping = TextWrapping.Wrap }, "DetailFireText"), 5, 0);
        DetailDelayText = Place(Register(new TextBlock { TextWrapping = TextWrapping.Wrap }, "DetailDelayText"), 6, 0);
        DetailWarningsText = Place(Register(new TextBlock { TextWrapping = TextWrapping.Wrap }, "DetailWarningsText"), 7, 0);

        PlanEventsListBox = Register(new ListBox(), "PlanEventsListBox");
        PlanEventsListBox.ItemTemplate = new FuncDataTemplate<ProductionPlanEventRow>((_, _) => BuildPlanEventRowTemplate());

        var eventsShell = new Border { Padding = new Thickness(10) };
        eventsShell.Classes.Add("table-shell");
        Grid.SetRow(eventsShell, 8);
        eventsShell.Child = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "İlgili Üretim Olayları", FontWeight = FontWeight.SemiBold },
                PlanEventsListBox
            }
        };

        DetailNotesText = Place(Register(new TextBlock { TextWrapping = TextWrapping.Wrap }, "DetailNotesText"), 9, 0);

        var detailCard = Card(14);
        Grid.SetColumn(detailCard, 2);
        detailCard.Child = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,*,Auto"),
            RowSpacing = 8,
            Children =
            {
                SectionTitle("Detay"),
                DetailTitleText,
                DetailTimelineText,
                DetailQuantityText,
                DetailActualText,
                DetailFireText,
                DetailDelayText,
                DetailWarningsText,
                eventsShell,
                DetailNotesText
            }
        };

        var listsRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.45*,2.2*,1.35*"),
            ColumnSpacing = 12,
            Children = { plansCard, planItemsCard, detailCard }
        };
        Grid.SetRow(listsRow, 7);

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,*"),
            RowSpacing = 12,
            Children =
            {
                header,
                summaryCard,
                filterCard,
                planRow,
                itemEditorCard,
                tasksCard,
                reportActions,
                listsRow
            }
        };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
