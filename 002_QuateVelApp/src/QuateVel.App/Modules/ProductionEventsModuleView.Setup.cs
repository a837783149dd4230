/*
 * Sets up the production events view. The constructor stores the signed-in user and fills the form
 * with today's date, the current time and a default currency. It binds fixed option lists to the
 * combo boxes and defers data loading until the control joins the visual tree. Repositories and
 * services are created once per view instance, and load failures are shown as a message instead of
 * being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using QuateVel.App.Controls;
using QuateVel.App.Services;
using QuateVel.Core.Reporting;
using QuateVel.Data;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;

namespace QuateVel.App.Modules;

public partial class ProductionEventsModuleView : UserControl
{
    private readonly AuthenticatedUser _currentUser;
    private readonly ProductionEventsRepository _repo = new();
    private readonly ProductionBatchesRepository _batchesRepository = new();
    private readonly AreasRepository _areasRepository = new();
    private readonly PlantHealthComplianceRepository _plantHealthRepository = new();
    private readonly BiologicalAgentsRepository _biologicalAgentsRepository = new();
    private readonly StockItemsRepository _stockItemsRepository = new();
    private readonly DepotMovementsRepository _depotMovementsRepository = new();
    private readonly StatisticsComparisonService _comparisonService = new();
    private readonly ProductionEventTypePreferencesService _eventTypePreferencesService = new();
    /// <summary>
    /// Starts as an empty array rather than null, so code that enumerates the options works before
    /// the first load replaces it.
    /// </summary>
    private IReadOnlyList<BatchOption> _batchOptions = Array.Empty<BatchOption>();
    private IReadOnlyList<AreaOption> _areaOptions = Array.Empty<AreaOption>();
    private IReadOnlyList<BiologicalAgentProductLookupRow> _biologicalProductOptions = Array.Empty<BiologicalAgentProductLookupRow>();
    private IReadOnlyList<BiologicalAgentLotLookupRow> _biologicalLotOptions = Array.Empty<BiologicalAgentLotLookupRow>();
    private IReadOnlyList<StockItemOption> _stockItemOptions = Array.Empty<StockItemOption>();
    private IReadOnlyList<StockLotOption> _stockLotOptions = Array.Empty<StockLotOption>();
    private IReadOnlyList<StockItemOption> _nutrientStockItemOptions = Array.Empty<StockItemOption>();
    private ProductionEventTypePreferences _eventTypePreferences = ProductionEventTypePreferences.Empty;
    private long? _editingId;

    private const string ChemicalEventType = "Ilaclama";
    private const string FertilizerEventType = "Gubreleme";
    private const string BiologicalEventType = "BiyolojikMucadele";
    private const string BiotechnicalEventType = "BiyoteknikMucadele";
    private const string QuarantineEventType = "Karantina";
    private const string HarvestEventType = "Hasat";
    private const string PackagingEventType = "Paketleme";
    private const string GraftingEventType = "Asilama";
    private const string EcPhMeasurementEventType = "EcPhOlcumu";
    private const string NutrientSolutionPreparationEventType = "BesinCozeltisiHazirlama";
    private const string DrainageMeasurementEventType = "DrenajOlcumu";
    private const string TankFillingEventType = "TankDolumu";
    private const string TankCleaningEventType = "TankTemizligi";
    private const string SubstrateChangeEventType = "SubstratDegisimi";

    public ProductionEventsModuleView(AuthenticatedUser currentUser)
    {
        _currentUser = currentUser;
        InitializeComponent();
        DateBox.Text = DisplayFormatter.InputDate(DateTime.Today);
        // The invariant culture keeps ':' as the separator in the "HH:mm" pattern, so 2:05 PM is
        // always written 14:05 whatever the user's culture is.
        TimeBox.Text = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
        CurrencyBox.Text = "TRY";
        PopulateStaticCombos();

        // Attach fires each time the control enters the visual tree, so re-attaching the view runs
        // the load again. The lambda is async void, so SafeLoadAsync must not let exceptions
        // escape.
        AttachedToVisualTree += async (_, _) => await SafeLoadAsync();
    }

    private void PopulateStaticCombos()
    {
        // Prepends a "Tum" entry and selects index 0, so the filter starts out showing every event
        // type. The priority filter below follows the same pattern.
        EventTypeFilterBox.ItemsSource = new[] { new OptionItem("Tum", "Tümü") }.Concat(EventTypeOptions).ToList();
        EventTypeFilterBox.SelectedIndex = 0;

        PriorityBox.ItemsSource = PriorityOptions;
        // Index 1 makes the second PriorityOptions entry the default for a new record. The status
        // box uses the same index into StatusOptions.
        PriorityBox.SelectedIndex = 1;

        PriorityFilterBox.ItemsSource = new[] { new OptionItem("Tum", "Tümü") }.Concat(PriorityOptions).ToList();
        PriorityFilterBox.SelectedIndex = 0;

        StatusBox.ItemsSource = StatusOptions;
        StatusBox.SelectedIndex = 1;
        BiotechnicalTrapTypeBox.ItemsSource = TrapTypeOptions;
        BiotechnicalTrapTypeBox.SelectedIndex = 0;
        RefreshEventTypePicker();
    }

    /// <summary>
    /// Wraps LoadAsync so any exception, including one from a repository, ends as a user-visible
    /// message and does not escape the async event handler.
    /// </summary>
    private async Task SafeLoadAsync()
    {
        try
        {
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Only the exception text is appended to the fixed prefix; the stack trace is not
            // shown.
            await ShowMessageAsync("Üretim olayları yüklenemedi: " + ex.Message);
        }
    }
}
