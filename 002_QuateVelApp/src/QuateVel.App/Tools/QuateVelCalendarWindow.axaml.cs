/*
 * Shows a Monday-first month grid and, for the selected day, an agenda drawn from three
 * repositories: planning tasks, production events and plant health applications. State lives in
 * two fields, the displayed month and the selected date. Every navigation handler updates both and
 * then calls RefreshAsync, which redraws the header, rebuilds the day buttons and reloads the
 * agenda. The agenda's three lists load concurrently, and each keeps only rows whose text date
 * parses to the selected day. Exceptions are caught and shown in a message dialog titled for the
 * calendar.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace QuateVel.App.Tools;

public partial class QuateVelCalendarWindow : Window
{
    /// <summary>
    /// Supplies Turkish month and day names for display and is the first culture ParseDate tries.
    /// </summary>
    private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");
    private readonly ProductionPlanningRepository _planningRepository = new();
    private readonly ProductionEventsRepository _productionEventsRepository = new();
    private readonly PlantHealthComplianceRepository _plantHealthRepository = new();
    /// <summary>
    /// Keeps InitializeAsync from loading twice, whether it is called from the Opened event or from
    /// outside.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Always holds day 1 of a month. CreateDayButton compares its Year and Month against other
    /// dates, and RenderCalendar builds the grid from it.
    /// </summary>
    private DateTime _displayMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime _selectedDate = DateTime.Today;

    public QuateVelCalendarWindow()
    {
        InitializeComponent();
        Branding.ApplyWindowIcon(this);
        // The first load is deferred until the window opens, so controls exist before the
        // repositories are queried.
        Opened += async (_, _) => await InitializeAsync();
    }

    public async Task InitializeAsync()
    {
        if (_isInitialized)
        {
            return;
        }

        // The flag is set before the await, so a second call made while the first refresh is
        // running returns at once.
        _isInitialized = true;
        await RefreshAsync();
    }

    /// <summary>
    /// Needs no try block here because ChangeMonthAsync catches its own exceptions.
    /// </summary>
    private async void PreviousMonth_Click(object? sender, RoutedEventArgs e)
    {
        await ChangeMonthAsync(-1);
    }

    private async void NextMonth_Click(object? sender, RoutedEventArgs e)
    {
        await ChangeMonthAsync(1);
    }

    /// <summary>
    /// RefreshAsync reports its own errors, so this handler needs no try block.
    /// </summary>
    private async void Today_Click(object? sender, RoutedEventArgs e)
    {
        _selectedDate = DateTime.Today;
        _displayMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);
        await RefreshAsync();
    }

    private async Task ChangeMonthAsync(int monthOffset)
    {
        try
        {
            // _displayMonth is always day 1, so AddMonths never has to clamp it.
            var newMonth = _displayMonth.AddMonths(monthOffset);
            // Keeps the selected day inside the new month. For example, day 31 moved into a 30-day
            // month becomes day 30.
            var selectedDay = Math.Min(_selectedDate.Day, DateTime.DaysInMonth(newMonth.Year, newMonth.Month));
            _displayMonth = new DateTime(newMonth.Year, newMonth.Month, 1);
            _selectedDate = new DateTime(newMonth.Year, newMonth.Month, selectedDay);
            await RefreshAsync();
        }
        catch (Exception exception)
        {
            await ShowErrorAsync("Takvim ayı değiştirilemedi: " + exception.Message);
        }
    }

    private async Task RefreshAsync()
    {
        try
        {
            // Header and grid update synchronously before the agenda awaits the repositories, so
            // the new selection is visible during loading.
            UpdateHeader();
            RenderCalendar();
            await LoadAgendaAsync();
        }
        catch (Exception exception)
        {
            await ShowErrorAsync("Takvim görünümü hazırlanamadı: " + exception.Message);
        }
    }

    private void UpdateHeader()
    {
        MonthTitleText.Text = _displayMonth.ToString("MMMM yyyy", TrCulture);
        MonthHintText.Text = "Pazartesi başlangıçlı aylık görünüm. Bugün ve seçili gün belirgin şekilde vurgulanır.";
        SelectedDateTitleText.Text = _selectedDate.ToString("dd MMMM yyyy dddd", TrCulture);
        SelectedDateSubtitleText.Text = _selectedDate.Date == DateTime.Today
            ? "Bugünün operasyon özeti aşağıda listeleniyor."
            : "Seçili güne ait operasyon özeti aşağıda listeleniyor.";
    }

    private void RenderCalendar()
    {
        // Every refresh builds all the buttons again, and without this the old ones would pile up
        // in the grid.
        DayGrid.Children.Clear();

        var firstDay = new DateTime(_displayMonth.Year, _displayMonth.Month, 1);
        // Counts how many days of the previous month fill the first row. A month starting on
        // Wednesday gives 2, so the grid starts on the Monday before it.
        var firstDayOffset = GetMondayBasedDayIndex(firstDay.DayOfWeek);
        var gridStart = firstDay.AddDays(-firstDayOffset);

        // 42 cells make 6 rows of 7. The largest offset of 6 plus 31 days needs 37 cells, so every
        // month fits, padded with days of the neighbouring months.
        for (var index = 0; index < 42; index++)
        {
            var date = gridStart.AddDays(index);
            var button = CreateDayButton(date);
            Grid.SetRow(button, index / 7);
            Grid.SetColumn(button, index % 7);
            DayGrid.Children.Add(button);
        }
    }

    private Button CreateDayButton(DateTime date)
    {
        // The year is compared too, so a day from the same month in another year is not treated as
        // current.
        var isInCurrentMonth = date.Month == _displayMonth.Month && date.Year == _displayMonth.Year;
        var isToday = date.Date == DateTime.Today;
        var isSelected = date.Date == _selectedDate.Date;

        var border = new Border
        {
            Padding = new Avalonia.Thickness(0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch
        };

        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
            MinHeight = 98
        };

        var dayNumber = new TextBlock
        {
            Text = date.Day.ToString(TrCulture),
            FontSize = 16,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            Margin = new Avalonia.Thickness(10, 8, 0, 0)
        };
        content.Children.Add(dayNumber);

        if (!isInCurrentMonth)
        {
            var monthLabel = new TextBlock
            {
                Text = date.ToString("MMM", TrCulture),
                FontSize = 11,
                Opacity = 0.72,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                Margin = new Avalonia.Thickness(10, 30, 0, 0)
            };
            Grid.SetRow(monthLabel, 1);
            content.Children.Add(monthLabel);
        }

        border.Child = content;

        // Tag carries the date that DayButton_Click reads back through a pattern match.
        var button = new Button
        {
            Content = border,
            Tag = date,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch
        };
        // These style classes drive the look of the cell. Today and the selected day can both
        // apply to one button.
        button.Classes.Add("calendar-day-button");
        if (!isInCurrentMonth)
        {
            button.Classes.Add("outside-month");
        }

        if (isToday)
        {
            button.Classes.Add("today");
        }

        if (isSelected)
        {
            button.Classes.Add("selected");
        }

        button.Click += DayButton_Click;
        return button;
    }

    private async void DayButton_Click(object? sender, RoutedEventArgs e)
    {
        // Ignores any sender that is not a day button holding a DateTime tag.
        if (sender is not Button { Tag: DateTime date })
        {
            return;
        }

        try
        {
            _selectedDate = date.Date;
            // Clicking a grey day from a neighbouring month switches the display to that month.
            _displayMonth = new DateTime(date.Year, date.Month, 1);
            await RefreshAsync();
        }
        catch (Exception exception)
        {
            await ShowErrorAsync("Gün seçimi güncellenemedi: " + exception.Message);
        }
    }

    private async Task LoadAgendaAsync()
    {
        // All three loads start before any await, so they run concurrently. After WhenAll, reading
        // Result does not block.
        var planningItemsTask = LoadPlanningItemsAsync();
        var eventItemsTask = LoadEventItemsAsync();
        var plantHealthItemsTask = LoadPlantHealthItemsAsync();

        await Task.WhenAll(planningItemsTask, eventItemsTask, plantHealthItemsTask);

        var planningItems = planningItemsTask.Result;
        var eventItems = eventItemsTask.Result;
        var plantHealthItems = plantHealthItemsTask.Result;
        BindAgendaSection(PlanningItemsControl, PlanningEmptyText, planningItems, "Bu gün için plan görevi bulunmuyor.");
        BindAgendaSection(EventsItemsControl, EventsEmptyText, eventItems, "Bu gün için üretim olayı bulunmuyor.");
        BindAgendaSection(PlantHealthItemsControl, PlantHealthEmptyText, plantHealthItems, "Bu gün için bitki sağlığı kaydı bulunmuyor.");

        // The summary counts all three sections, and it shows the empty message only when all of
        // them are empty.
        var totalCount = planningItems.Count + eventItems.Count + plantHealthItems.Count;
        SelectedDateSummaryText.Text = totalCount == 0
            ? "Bu gün için kayıt bulunmuyor."
            : $"{planningItems.Count} plan görevi, {eventItems.Count} üretim olayı ve {plantHealthItems.Count} bitki sağlığı kaydı listeleniyor.";
    }

    private async Task<IReadOnlyList<CalendarAgendaItem>> LoadPlanningItemsAsync()
    {
        // The day's tasks are chosen in memory from whatever this call returns, not by a date
        // query.
        var rows = await _planningRepository.GetUpcomingTasksAsync(500);
        return rows
            .Where(x =>
            {
                // Rows whose due date is missing or cannot be parsed are dropped rather than
                // raising an error.
                var dueDate = ParseDate(x.DueDate)?.Date;
                return dueDate.HasValue && dueDate.Value == _selectedDate.Date;
            })
            .OrderBy(x => ParseDate(x.DueDate))
            .ThenBy(x => x.PlanNo, StringComparer.Ordinal)
            .Select(x => new CalendarAgendaItem(
                x.TaskTypeLabel + " | " + x.PlanNo,
                BuildPlanningSubtitle(x),
                "Plan"))
            .ToList();
    }

    private async Task<IReadOnlyList<CalendarAgendaItem>> LoadEventItemsAsync()
    {
        // Every event is fetched and then filtered to the day. An empty Saat sorts as "99:99",
        // which compares after any "HH:mm" string, so untimed events come last and get the "Olay"
        // badge.
        var rows = await _productionEventsRepository.GetAllAsync();
        return rows
            .Where(x =>
            {
                var eventDate = ParseDate(x.Tarih)?.Date;
                return eventDate.HasValue && eventDate.Value == _selectedDate.Date;
            })
            .OrderBy(x => string.IsNullOrWhiteSpace(x.Saat) ? "99:99" : x.Saat, StringComparer.Ordinal)
            .ThenBy(x => x.PartiNo, StringComparer.Ordinal)
            .Select(x => new CalendarAgendaItem(
                x.OlayTuruEtiketi + " | " + x.PartiNo,
                BuildEventSubtitle(x),
                string.IsNullOrWhiteSpace(x.Saat) ? "Olay" : x.Saat))
            .ToList();
    }

    private async Task<IReadOnlyList<CalendarAgendaItem>> LoadPlantHealthItemsAsync()
    {
        // One row can give zero, one or two entries. ParseDate removes the time, so entries for a
        // day share the same date and OrderBy, being stable, keeps the source order.
        var rows = await _plantHealthRepository.GetApplicationsAsync();
        return rows
            .SelectMany(BuildPlantHealthEntries)
            .Where(x => x.Date.Date == _selectedDate.Date)
            .OrderBy(x => x.Date)
            .Select(x => x.Item)
            .ToList();
    }

    private void BindAgendaSection(ItemsControl itemsControl, TextBlock emptyTextBlock, IReadOnlyList<CalendarAgendaItem> items, string emptyMessage)
    {
        // Exactly one of the list and the empty message is visible, depending on whether the list
        // has items.
        itemsControl.ItemsSource = items;
        itemsControl.IsVisible = items.Count > 0;
        emptyTextBlock.Text = emptyMessage;
        emptyTextBlock.IsVisible = items.Count == 0;
    }

    private IEnumerable<CalendarTimedAgendaItem> BuildPlantHealthEntries(PlantHealthApplicationRow row)
    {
        // An application date gives an "Uygulama" entry and a safe harvest date gives an "Uyarı"
        // entry. Each is added only if its text parses.
        var applicationDate = ParseDate(row.UygulamaTarihi);
        if (applicationDate.HasValue)
        {
            yield return new CalendarTimedAgendaItem(
                applicationDate.Value,
                new CalendarAgendaItem(
                    row.KullanilanUrunAdi + " | " + row.PartiNo,
                    string.IsNullOrWhiteSpace(row.AlanAd)
                        ? "Bitki koruma uygulaması"
                        : row.AlanAd + " alanında bitki koruma uygulaması",
                    "Uygulama"));
        }

        var harvestDate = ParseDate(row.GuvenliHasatTarihi);
        if (harvestDate.HasValue)
        {
            yield return new CalendarTimedAgendaItem(
                harvestDate.Value,
                new CalendarAgendaItem(
                    row.KullanilanUrunAdi + " | " + row.PartiNo,
                    "Güvenli hasat tarihi / karantina takibi",
                    "Uyarı"));
        }
    }

    private static string BuildPlanningSubtitle(ProductionUpcomingTaskRow row)
    {
        // The variety is appended only when present, so no dangling separator appears.
        var cropLabel = string.IsNullOrWhiteSpace(row.VarietyName)
            ? row.CropName
            : row.CropName + " / " + row.VarietyName;
        var areaLabel = string.IsNullOrWhiteSpace(row.AreaName) ? "Alan belirtilmemiş" : row.AreaName;
        return $"{cropLabel} | {areaLabel}";
    }

    private static string BuildEventSubtitle(ProductionEventRow row)
    {
        var area = string.IsNullOrWhiteSpace(row.AlanAd) ? "Alan belirtilmemiş" : row.AlanAd;
        var responsible = string.IsNullOrWhiteSpace(row.SorumluKisi) ? "Sorumlu belirtilmemiş" : row.SorumluKisi;
        return $"{area} | {responsible}";
    }

    private static int GetMondayBasedDayIndex(DayOfWeek dayOfWeek)
    {
        // DayOfWeek numbers Sunday as 0. Adding 6 and taking modulo 7 maps Monday 1 to 0 and
        // Sunday 0 to 6.
        return ((int)dayOfWeek + 6) % 7;
    }

    private static DateTime? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The Turkish culture is tried first, so dotted day-first text is read day before month.
        // The invariant culture handles the remaining formats.
        if (DateTime.TryParse(text, TrCulture, DateTimeStyles.None, out var value))
        {
            // The time part is dropped so every caller compares whole days.
            return value.Date;
        }

        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var invariant))
        {
            return invariant.Date;
        }

        return null;
    }

    private async Task ShowErrorAsync(string message)
    {
        // While the window is visible, the dialog uses the overload that takes this window.
        // Otherwise it uses the overload without a window.
        if (IsVisible)
        {
            await DialogService.ShowMessageAsync(this, "QuateVel Takvim", message);
            return;
        }

        await DialogService.ShowMessageAsync("QuateVel Takvim", message);
    }
}
