/*
 * Drives a production planning screen: once the control is attached to the visual tree it loads
 * customer and area lookups, then plans, summary figures, filtered plan items and upcoming tasks,
 * and finally prepares the form for a new plan. The view shares state through its cached lists and
 * the two editing ids. The refresh methods read those ids to re-select the same rows after a
 * reload. Filter combos start with an "all" entry, and choosing it sends a null filter for that
 * field.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.App.Services;
using QuateVel.Data;

namespace QuateVel.App.Modules;

public partial class ProductionPlanningModuleView : UserControl
{
    private readonly QuateVel.Data.ProductionPlanningRepository _repo = new();
    private readonly QuateVel.Data.CustomersRepository _customersRepository = new();
    private readonly QuateVel.Data.AreasRepository _areasRepository = new();
    private readonly QuateVel.Data.ProductionEventsRepository _productionEventsRepository = new();
    private readonly AuthenticatedUser _currentUser;

    /// <summary>
    /// Cached results of the last load. They start empty rather than null, so anything that reads
    /// them before loading finishes sees zero rows.
    /// </summary>
    private IReadOnlyList<ProductionPlanRow> _plans = Array.Empty<ProductionPlanRow>();
    private IReadOnlyList<ProductionPlanItemRow> _planItems = Array.Empty<ProductionPlanItemRow>();
    private IReadOnlyList<CustomerLookupOption> _customerOptions = Array.Empty<CustomerLookupOption>();
    private IReadOnlyList<AreaLookupOption> _areaOptions = Array.Empty<AreaLookupOption>();

    /// <summary>
    /// Plan currently being edited, or null. It is passed as the plan argument when plan items are
    /// fetched, and it is used to re-select the plan after a refresh.
    /// </summary>
    private long? _editingPlanId;
    private long? _editingItemId;

    public ProductionPlanningModuleView(AuthenticatedUser currentUser)
    {
        _currentUser = currentUser;
        InitializeComponent();
        PopulateStaticCombos();
        // Loading waits until the control is attached. The handler runs on every attachment, so
        // attaching the control again reloads everything. SafeLoadAsync catches exceptions, so
        // none escape the async lambda.
        AttachedToVisualTree += async (_, _) => await SafeLoadAsync();
    }

    private void PopulateStaticCombos()
    {
        PlanStatusBox.ItemsSource = PlanStatusOptions;
        PlanStatusBox.SelectedItem = PlanStatusOptions[0];

        // Puts an "all" option at index 0, which is why SelectedIndex 0 picks it. Its Value is
        // passed unchanged as the status filter.
        StatusFilterBox.ItemsSource = new[] { new OptionItem("Tum", "Tümü") }.Concat(PlanItemStatusOptions).ToList();
        StatusFilterBox.SelectedIndex = 0;

        ItemStatusBox.ItemsSource = PlanItemStatusOptions;
        ItemStatusBox.SelectedItem = PlanItemStatusOptions[0];

        PriorityFilterBox.ItemsSource = new[] { new OptionItem("Tum", "Tümü") }.Concat(PriorityOptions).ToList();
        PriorityFilterBox.SelectedIndex = 0;

        ItemPriorityBox.ItemsSource = PriorityOptions;
        // The default priority is the second option, so PriorityOptions needs at least two
        // entries.
        ItemPriorityBox.SelectedItem = PriorityOptions[1];

        SourceTypeBox.ItemsSource = SourceTypeOptions;
        SourceTypeBox.SelectedItem = SourceTypeOptions[0];
    }

    private async System.Threading.Tasks.Task SafeLoadAsync()
    {
        try
        {
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Any failure in the lookups or refreshes becomes a message, and whatever loaded
            // before the failure stays on screen.
            await ShowMessageAsync("Üretim planlama modülü yüklenemedi: " + ex.Message);
        }
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        // Lookups come first because RefreshPlanItemsAsync reads the customer and area filter
        // selections.
        await LoadLookupsAsync();
        await RefreshAllAsync();
        await PrepareNewPlanAsync();
    }

    private async System.Threading.Tasks.Task LoadLookupsAsync()
    {
        var customers = await _customersRepository.GetLookupAsync(true);
        // The filter list uses id 0 flagged IsAll for "all". The form list below is a separate
        // instance whose id 0 entry means no customer chosen.
        _customerOptions = new List<CustomerLookupOption>
        {
            new(0, "Tümü", true)
        }.Concat(customers.Select(x => new CustomerLookupOption(x.Id, x.FirmaAdi, false))).ToList();
        CustomerFilterBox.ItemsSource = _customerOptions;
        CustomerFilterBox.SelectedIndex = 0;

        var customerOptionsForForm = new List<CustomerLookupOption>
        {
            new(0, "Müşteri Seçilmedi", true)
        };
        customerOptionsForForm.AddRange(customers.Select(x => new CustomerLookupOption(x.Id, x.FirmaAdi, false)));
        PlanCustomerBox.ItemsSource = customerOptionsForForm;
        PlanCustomerBox.SelectedIndex = 0;

        var areas = await _areasRepository.GetLookupAsync();
        // Each area shows as name plus type, so a name of "A" with type "B" displays as "A (B)".
        _areaOptions = new List<AreaLookupOption>
        {
            new(0, "Tümü", true)
        }.Concat(areas.Select(x => new AreaLookupOption(x.Id, x.Ad + " (" + x.Tur + ")", false))).ToList();
        AreaFilterBox.ItemsSource = _areaOptions;
        AreaFilterBox.SelectedIndex = 0;

        var areasForForm = new List<AreaLookupOption>
        {
            new(0, "Alan Seçilmedi", true)
        };
        areasForForm.AddRange(areas.Select(x => new AreaLookupOption(x.Id, x.Ad + " (" + x.Tur + ")", false)));
        PlanAreaBox.ItemsSource = areasForForm;
        PlanAreaBox.SelectedIndex = 0;
    }

    private async System.Threading.Tasks.Task RefreshAllAsync()
    {
        // The id is captured before the list is replaced. The plan is then found again by Id, not
        // by reference.
        var selectedPlanId = _editingPlanId;
        _plans = await _repo.GetPlansAsync(null, null);
        PlansListBox.ItemsSource = _plans.ToList();
        PlansCountText.Text = _plans.Count == 0 ? "Plan yok." : $"{_plans.Count} plan listeleniyor.";

        if (selectedPlanId.HasValue)
        {
            var target = _plans.FirstOrDefault(x => x.Id == selectedPlanId.Value);
            if (target is not null)
            {
                PlansListBox.SelectedItem = target;
            }
        }

        await RefreshSummaryAsync();
        // Plan items refresh after the plan is re-selected, and they use the same _editingPlanId.
        await RefreshPlanItemsAsync();
        await RefreshUpcomingTasksAsync();
    }

    private async System.Threading.Tasks.Task RefreshSummaryAsync()
    {
        var summary = await _repo.GetSummaryAsync();
        ActivePlansSummaryText.Text = summary.ActivePlanCount.ToString(CultureInfo.GetCultureInfo("tr-TR"));
        DelayedItemsSummaryText.Text = summary.DelayedItemCount.ToString(CultureInfo.GetCultureInfo("tr-TR"));
        ShipmentSummaryText.Text = summary.ShipmentDueThisMonth.ToString(CultureInfo.GetCultureInfo("tr-TR"));
        // In tr-TR a value of 72.456 is shown as "%72,5", with one decimal and a comma.
        CapacitySummaryText.Text = "%" + summary.UsedCapacityPercent.ToString("0.0", CultureInfo.GetCultureInfo("tr-TR"));
        // Thousands use a dot and decimals a comma, so 12345.5 becomes "12.345,5".
        TotalQuantitySummaryText.Text = summary.PlannedTotalQuantity.ToString("#,##0.##", CultureInfo.GetCultureInfo("tr-TR"));
    }

    private async System.Threading.Tasks.Task RefreshPlanItemsAsync()
    {
        var selectedPlanId = _editingPlanId;
        var selectedItemId = _editingItemId;
        var selectedArea = AreaFilterBox.SelectedItem as AreaLookupOption;
        var selectedCustomer = CustomerFilterBox.SelectedItem as CustomerLookupOption;
        var selectedStatus = (StatusFilterBox.SelectedItem as OptionItem)?.Value;
        var selectedPriority = (PriorityFilterBox.SelectedItem as OptionItem)?.Value;

        // An "all" area or customer becomes null, and date text goes through ParseDate before the
        // query.
        _planItems = await _repo.GetPlanItemsAsync(
            selectedPlanId,
            selectedStatus,
            CropFilterBox.Text,
            VarietyFilterBox.Text,
            selectedArea is { IsAll: false } ? selectedArea.Id : null,
            ParseDate(DateFromFilterBox.Text),
            ParseDate(DateToFilterBox.Text),
            selectedCustomer is { IsAll: false } ? selectedCustomer.Id : null,
            selectedPriority);

        PlanItemsListBox.ItemsSource = _planItems.ToList();
        PlanItemsCountText.Text = _planItems.Count == 0 ? "Kayıt yok." : $"{_planItems.Count} plan kalemi listeleniyor.";

        if (selectedItemId.HasValue)
        {
            // The item is matched by Id, so it stays selected only if it still passes the current
            // filters.
            var target = _planItems.FirstOrDefault(x => x.Id == selectedItemId.Value);
            if (target is not null)
            {
                PlanItemsListBox.SelectedItem = target;
            }
        }
    }

    private async System.Threading.Tasks.Task RefreshUpcomingTasksAsync()
    {
        var tasks = await _repo.GetUpcomingTasksAsync(40);
        // Tasks are grouped by DaysRemaining: 0 goes to today, 1 to 3 go to next, and negative
        // values go to delayed. Tasks 4 or more days away appear in none of the lists.
        TodayTasksListBox.ItemsSource = tasks.Where(x => x.DaysRemaining == 0).Select(ToTaskText).ToList();
        NextTasksListBox.ItemsSource = tasks.Where(x => x.DaysRemaining > 0 && x.DaysRemaining <= 3).Select(ToTaskText).ToList();
        DelayedTasksListBox.ItemsSource = tasks.Where(x => x.DaysRemaining < 0).Select(ToTaskText).ToList();
    }
}
