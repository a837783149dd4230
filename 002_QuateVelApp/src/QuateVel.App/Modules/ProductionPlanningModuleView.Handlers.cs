/*
 * Event handlers for a production planning screen, covering plans, their items, the item filters,
 * plan status changes, deletion, and production events created from a plan item. Saving follows
 * one path: the form boxes are validated, a repository insert or update runs, RefreshAllAsync
 * rebuilds the lists, and the saved record is reselected by id so the selection handlers reload
 * the form. Two fields decide insert versus update: _editingPlanId for plans and _editingItemId
 * for items. A null value means the next save inserts. A plan must be saved or selected before any
 * item can be saved under it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using QuateVel.App.Services;
using QuateVel.Data;

namespace QuateVel.App.Modules;

public partial class ProductionPlanningModuleView : UserControl
{
    /// <summary>
    /// Puts the plan form into insert mode. Clearing _editingPlanId makes the next SavePlan_Click
    /// insert, and the plan number comes from the repository rather than from the user. Clearing
    /// the list selection can raise PlansListBox_SelectionChanged, which then also refreshes the
    /// item list.
    /// </summary>
    private async Task PrepareNewPlanAsync()
    {
        _editingPlanId = null;
        PlansListBox.SelectedItem = null;
        PlanNoBox.Text = await _repo.GetNextPlanNoAsync();
        PlanNameBox.Text = string.Empty;
        SeasonBox.Text = string.Empty;
        // Index 0 of the customer box and PlanStatusOptions[0] are the defaults for a new plan, so
        // both lists must be non-empty here.
        PlanCustomerBox.SelectedIndex = 0;
        PlanStartDateBox.Text = DisplayFormatter.InputDate(DateTime.Today);
        PlanEndDateBox.Text = string.Empty;
        PlanStatusBox.SelectedItem = PlanStatusOptions[0];
        PlanNotesBox.Text = string.Empty;
    }

    /// <summary>
    /// In an async void handler nothing awaits the task, so an exception not caught here would
    /// escape to the UI dispatcher; failures are shown as a message instead.
    /// </summary>
    private async void ApplyFilters_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await RefreshPlanItemsAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Plan kalemleri yüklenemedi: " + ex.Message);
        }
    }

    /// <summary>
    /// Puts each filter back to its first entry or empty text, then reloads the items so the list
    /// matches the cleared filters.
    /// </summary>
    private async void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        StatusFilterBox.SelectedIndex = 0;
        CropFilterBox.Text = string.Empty;
        VarietyFilterBox.Text = string.Empty;
        AreaFilterBox.SelectedIndex = 0;
        DateFromFilterBox.Text = string.Empty;
        DateToFilterBox.Text = string.Empty;
        CustomerFilterBox.SelectedIndex = 0;
        PriorityFilterBox.SelectedIndex = 0;
        try
        {
            await RefreshPlanItemsAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Plan kalemleri yüklenemedi: " + ex.Message);
        }
    }

    /// <summary>
    /// A null or non-plan selection switches the screen to the no-plan state and still refreshes
    /// the item list. Otherwise the selected row is copied into the edit boxes.
    /// </summary>
    private async void PlansListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (PlansListBox.SelectedItem is not ProductionPlanRow row)
        {
            _editingPlanId = null;
            await RefreshPlanItemsAsync();
            return;
        }

        _editingPlanId = row.Id;
        PlanNoBox.Text = row.PlanNo;
        PlanNameBox.Text = row.Name;
        SeasonBox.Text = row.Season ?? string.Empty;
        PlanStartDateBox.Text = row.StartDate;
        PlanEndDateBox.Text = row.EndDate ?? string.Empty;
        PlanNotesBox.Text = row.Notes ?? string.Empty;
        // If row.Status matches no option, for example a value stored outside PlanStatusOptions,
        // the first status is shown instead.
        PlanStatusBox.SelectedItem = PlanStatusOptions.FirstOrDefault(x => x.Value == row.Status) ?? PlanStatusOptions[0];
        // A plan with no matching customer, including a null CustomerId, shows the IsAll entry. If
        // ItemsSource is not a sequence of CustomerLookupOption, both lookups yield null and
        // nothing is selected.
        PlanCustomerBox.SelectedItem = (PlanCustomerBox.ItemsSource as IEnumerable<CustomerLookupOption>)?.FirstOrDefault(x => x.Id == row.CustomerId)
            ?? (PlanCustomerBox.ItemsSource as IEnumerable<CustomerLookupOption>)?.FirstOrDefault(x => x.IsAll);
        // Runs after _editingPlanId is set to the new row, so the item refresh happens with the
        // selected plan in place.
        await RefreshPlanItemsAsync();
    }

    /// <summary>
    /// Validation order is name, then required start date, then optional end date. Each failure
    /// returns before the repository is touched.
    /// </summary>
    private async void SavePlan_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var name = PlanNameBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                await ShowMessageAsync("Plan adı boş olamaz.");
                return;
            }

            var startDate = ParseRequiredDate(PlanStartDateBox.Text, "Başlangıç tarihi");
            // A null start date ends the save here with no further message from this method.
            if (startDate == null)
            {
                return;
            }

            var endDate = ParseOptionalDate(PlanEndDateBox.Text, "Bitiş tarihi");
            // Only the date parts are compared. For example, start 10.03 with end 10.03 passes,
            // while end 09.03 is rejected.
            if (endDate.HasValue && endDate.Value.Date < startDate.Value.Date)
            {
                await ShowMessageAsync("Bitiş tarihi başlangıç tarihinden önce olamaz.");
                return;
            }

            // The IsAll customer option stands for no customer and is stored as null; the same
            // mapping is used in the insert and update calls below.
            var customer = PlanCustomerBox.SelectedItem as CustomerLookupOption;
            var status = (PlanStatusBox.SelectedItem as OptionItem)?.Value ?? "Draft";

            long savedId;
            // A null id means a new plan. The license check guards only creation, so updates to
            // existing plans skip it.
            if (_editingPlanId == null)
            {
                if (!await AppLicenseService.EnsureFeatureAsync(this, LicenseFeature.KayitOlusturma))
                {
                    return;
                }

                // Both dates are reformatted through DisplayFormatter.InputDate, so the stored
                // text takes one format whatever way the user typed it.
                savedId = await _repo.InsertPlanAsync(
                    name,
                    SeasonBox.Text,
                    customer != null && !customer.IsAll ? customer.Id : null,
                    DisplayFormatter.InputDate(startDate.Value),
                    endDate.HasValue ? DisplayFormatter.InputDate(endDate.Value) : null,
                    status,
                    PlanNotesBox.Text);
            }
            else
            {
                savedId = _editingPlanId.Value;
                await _repo.UpdatePlanAsync(
                    savedId,
                    name,
                    SeasonBox.Text,
                    customer != null && !customer.IsAll ? customer.Id : null,
                    DisplayFormatter.InputDate(startDate.Value),
                    endDate.HasValue ? DisplayFormatter.InputDate(endDate.Value) : null,
                    status,
                    PlanNotesBox.Text);
            }

            // Set before the refresh so the form stays in update mode for the plan just saved,
            // even when it was an insert.
            _editingPlanId = savedId;
            await RefreshAllAsync();
            // RefreshAllAsync rebuilds _plans, so the plan is found again by id rather than
            // through the old row object. Selecting it runs PlansListBox_SelectionChanged, which
            // reloads the form.
            PlansListBox.SelectedItem = _plans.FirstOrDefault(x => x.Id == savedId);
            await ShowMessageAsync("Plan kaydedildi.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Plan kaydedilemedi: " + ex.Message);
        }
    }

    private async void NewPlan_Click(object sender, RoutedEventArgs e)
    {
        await PrepareNewPlanAsync();
        // The item form is reset as well, so no item from the previous plan stays loaded for
        // editing.
        NewPlanItem_Click(sender, e);
    }

    /// <summary>
    /// The three status buttons share UpdateSelectedPlanStatusAsync and differ only in the stored
    /// status value and the confirmation text.
    /// </summary>
    private async void ActivatePlan_Click(object sender, RoutedEventArgs e)
        => await UpdateSelectedPlanStatusAsync("Active", "Plan aktifleştirildi.");

    private async void CompletePlan_Click(object sender, RoutedEventArgs e)
        => await UpdateSelectedPlanStatusAsync("Completed", "Plan tamamlandı olarak işaretlendi.");

    private async void CancelPlan_Click(object sender, RoutedEventArgs e)
        => await UpdateSelectedPlanStatusAsync("Cancelled", "Plan iptal edildi.");

    private async void DeletePlan_Click(object sender, RoutedEventArgs e)
    {
        // Both an edit id and a selected row are required, so a plan that has been typed in but
        // never saved cannot be deleted.
        if (_editingPlanId == null || PlansListBox.SelectedItem is not ProductionPlanRow row)
        {
            await ShowMessageAsync("Silmek için bir plan seçin.");
            return;
        }

        // The prompt warns that linked plan items go with the plan; declining leaves everything
        // unchanged.
        if (!await ConfirmAsync($"'{row.PlanNo}' planını ve bağlı plan kalemlerini silmek istiyor musunuz?"))
        {
            return;
        }

        try
        {
            await _repo.DeletePlanAsync(row.Id);
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Plan silinemedi: " + ex.Message);
            // On failure the form and selection are left as they were.
            return;
        }
        // After a successful delete, both forms return to insert mode before the lists are
        // reloaded.
        await PrepareNewPlanAsync();
        NewPlanItem_Click(sender, e);
        await RefreshAllAsync();
        await ShowMessageAsync("Plan silindi.");
    }

    /// <summary>
    /// Writes the whole plan form together with the new status, so any unsaved edits in the boxes
    /// are stored too. The dates are passed as trimmed box text, without the date parsing that
    /// SavePlan_Click applies.
    /// </summary>
    private async Task UpdateSelectedPlanStatusAsync(string status, string successMessage)
    {
        if (_editingPlanId == null || PlansListBox.SelectedItem is not ProductionPlanRow row)
        {
            await ShowMessageAsync("Önce bir plan seçin.");
            return;
        }

        var customer = PlanCustomerBox.SelectedItem as CustomerLookupOption;
        await _repo.UpdatePlanAsync(
            row.Id,
            PlanNameBox.Text?.Trim() ?? row.Name,
            SeasonBox.Text,
            customer != null && !customer.IsAll ? customer.Id : null,
            PlanStartDateBox.Text?.Trim() ?? row.StartDate,
            string.IsNullOrWhiteSpace(PlanEndDateBox.Text) ? null : PlanEndDateBox.Text.Trim(),
            status,
            PlanNotesBox.Text);

        await RefreshAllAsync();
        // Reselected by id after the refresh, the same way SavePlan_Click does it.
        PlansListBox.SelectedItem = _plans.FirstOrDefault(x => x.Id == row.Id);
        await ShowMessageAsync(successMessage);
    }

    /// <summary>
    /// Loads the selected item into the item form, switches the button label to update, and
    /// refreshes the detail panel for that row. Clearing the selection resets the panel instead.
    /// </summary>
    private async void PlanItemsListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (PlanItemsListBox.SelectedItem is not ProductionPlanItemRow row)
        {
            _editingItemId = null;
            ResetDetailPanel();
            return;
        }

        _editingItemId = row.Id;
        CropNameBox.Text = row.CropName;
        VarietyNameBox.Text = row.VarietyName ?? string.Empty;
        SourceTypeBox.SelectedItem = SourceTypeOptions.FirstOrDefault(x => x.Value == row.SourceType) ?? SourceTypeOptions[0];
        PlanAreaBox.SelectedItem = (PlanAreaBox.ItemsSource as IEnumerable<AreaLookupOption>)?.FirstOrDefault(x => x.Id == row.AreaId)
            ?? (PlanAreaBox.ItemsSource as IEnumerable<AreaLookupOption>)?.FirstOrDefault(x => x.IsAll);
        PlannedQuantityBox.Text = DisplayFormatter.InputNumber(row.PlannedQuantity, 2);
        UnitBox.Text = row.Unit;
        PlannedSowingDateBox.Text = row.PlannedSowingDate ?? string.Empty;
        PlannedGerminationDateBox.Text = row.PlannedGerminationDate ?? string.Empty;
        PlannedTransplantDateBox.Text = row.PlannedTransplantDate ?? string.Empty;
        PlannedHarvestDateBox.Text = row.PlannedHarvestDate ?? string.Empty;
        PlannedShipmentDateBox.Text = row.PlannedShipmentDate ?? string.Empty;
        ActualQuantityBox.Text = DisplayFormatter.InputNumber(row.ActualQuantity, 2);
        WasteQuantityBox.Text = DisplayFormatter.InputNumber(row.WasteQuantity, 2);
        ItemStatusBox.SelectedItem = PlanItemStatusOptions.FirstOrDefault(x => x.Value == row.Status) ?? PlanItemStatusOptions[0];
        // An unknown priority falls back to PriorityOptions[1], the same default that
        // NewPlanItem_Click uses.
        ItemPriorityBox.SelectedItem = PriorityOptions.FirstOrDefault(x => x.Value == row.Priority) ?? PriorityOptions[1];
        PlanItemNotesBox.Text = row.Notes ?? string.Empty;
        SavePlanItemButton.Content = "Plan Kalemi Güncelle";
        await RefreshDetailPanelAsync(row);
    }

    /// <summary>
    /// Synchronous, and called directly by other handlers with their own sender and e to reset the
    /// item form to insert mode. The unit box defaults to "adet".
    /// </summary>
    private void NewPlanItem_Click(object sender, RoutedEventArgs e)
    {
        _editingItemId = null;
        PlanItemsListBox.SelectedItem = null;
        CropNameBox.Text = string.Empty;
        VarietyNameBox.Text = string.Empty;
        SourceTypeBox.SelectedItem = SourceTypeOptions[0];
        PlanAreaBox.SelectedIndex = 0;
        PlannedQuantityBox.Text = string.Empty;
        UnitBox.Text = "adet";
        PlannedSowingDateBox.Text = string.Empty;
        PlannedGerminationDateBox.Text = string.Empty;
        PlannedTransplantDateBox.Text = string.Empty;
        PlannedHarvestDateBox.Text = string.Empty;
        PlannedShipmentDateBox.Text = string.Empty;
        ActualQuantityBox.Text = string.Empty;
        WasteQuantityBox.Text = string.Empty;
        ItemStatusBox.SelectedItem = PlanItemStatusOptions[0];
        ItemPriorityBox.SelectedItem = PriorityOptions[1];
        PlanItemNotesBox.Text = string.Empty;
        SavePlanItemButton.Content = "Plan Kalemi Ekle";
        ResetDetailPanel();
    }

    private async void SavePlanItem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Items attach to _editingPlanId, so a plan must be saved or selected first.
            if (_editingPlanId == null)
            {
                await ShowMessageAsync("Önce bir plan seçin veya yeni plan kaydedin.");
                return;
            }

            var cropName = CropNameBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(cropName))
            {
                await ShowMessageAsync("Ürün adı boş olamaz.");
                return;
            }

            // The text passes through NormalizeNumber and is then parsed with the invariant
            // culture. For example, "12.5" gives 12.5 and passes, while "0", a negative value or a
            // non-number stops the save.
            if (!double.TryParse(NormalizeNumber(PlannedQuantityBox.Text), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var plannedQuantity) || plannedQuantity <= 0)
            {
                await ShowMessageAsync("Planlanan miktar sıfırdan büyük olmalıdır.");
                return;
            }

            var unit = UnitBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(unit))
            {
                await ShowMessageAsync("Birim boş olamaz.");
                return;
            }

            var area = PlanAreaBox.SelectedItem as AreaLookupOption;
            var sourceType = (SourceTypeBox.SelectedItem as OptionItem)?.Value ?? "Seed";
            var status = (ItemStatusBox.SelectedItem as OptionItem)?.Value ?? "Planned";
            var priority = (ItemPriorityBox.SelectedItem as OptionItem)?.Value ?? "Normal";

            // The optional dates and quantities are parsed after the required fields.
            // ToDisplayDate converts each date to text for storage.
            var sowingDate = ParseOptionalDate(PlannedSowingDateBox.Text, "Ekim tarihi");
            var germinationDate = ParseOptionalDate(PlannedGerminationDateBox.Text, "Çimlenme tarihi");
            var transplantDate = ParseOptionalDate(PlannedTransplantDateBox.Text, "Şaşırtma tarihi");
            var harvestDate = ParseOptionalDate(PlannedHarvestDateBox.Text, "Hasat tarihi");
            var shipmentDate = ParseOptionalDate(PlannedShipmentDateBox.Text, "Sevkiyat tarihi");
            var actualQuantity = ParseOptionalDouble(ActualQuantityBox.Text, "Gerçekleşen miktar");
            var wasteQuantity = ParseOptionalDouble(WasteQuantityBox.Text, "Fire miktarı");

            long savedId;
            // As with plans, the license check applies only when a new item is inserted.
            if (_editingItemId == null)
            {
                if (!await AppLicenseService.EnsureFeatureAsync(this, LicenseFeature.KayitOlusturma))
                {
                    return;
                }

                savedId = await _repo.InsertPlanItemAsync(
                    _editingPlanId.Value,
                    cropName,
                    VarietyNameBox.Text,
                    sourceType,
                    area != null && !area.IsAll ? area.Id : null,
                    plannedQuantity,
                    unit,
                    ToDisplayDate(sowingDate),
                    ToDisplayDate(germinationDate),
                    ToDisplayDate(transplantDate),
                    ToDisplayDate(harvestDate),
                    ToDisplayDate(shipmentDate),
                    actualQuantity,
                    wasteQuantity,
                    status,
                    priority,
                    PlanItemNotesBox.Text);
            }
            else
            {
                savedId = _editingItemId.Value;
                await _repo.UpdatePlanItemAsync(
                    savedId,
                    cropName,
                    VarietyNameBox.Text,
                    sourceType,
                    area != null && !area.IsAll ? area.Id : null,
                    plannedQuantity,
                    unit,
                    ToDisplayDate(sowingDate),
                    ToDisplayDate(germinationDate),
                    ToDisplayDate(transplantDate),
                    ToDisplayDate(harvestDate),
                    ToDisplayDate(shipmentDate),
                    actualQuantity,
                    wasteQuantity,
                    status,
                    priority,
                    PlanItemNotesBox.Text);
            }

            // Kept so the item stays in update mode after the refresh and can be reselected by id.
            _editingItemId = savedId;
            await RefreshAllAsync();
            PlanItemsListBox.SelectedItem = _planItems.FirstOrDefault(x => x.Id == savedId);

            // Warnings are fetched for all items after the save. Only the warning for this item is
            // shown, appended to the success text.
            var warnings = await _repo.GetCapacityWarningsAsync();
            var rowWarning = warnings.FirstOrDefault(x => x.PlanItemId == savedId);
            if (rowWarning != null)
            {
                await ShowMessageAsync("Plan kalemi kaydedildi. Uyarı: " + rowWarning.WarningMessage);
            }
            else
            {
                await ShowMessageAsync("Plan kalemi kaydedildi.");
            }
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Plan kalemi kaydedilemedi: " + ex.Message);
        }
    }

    private async void DeletePlanItem_Click(object sender, RoutedEventArgs e)
    {
        // Needs both an edit id and a selected row, as plan deletion does.
        if (_editingItemId == null || PlanItemsListBox.SelectedItem is not ProductionPlanItemRow row)
        {
            await ShowMessageAsync("Silmek için bir plan kalemi seçin.");
            return;
        }

        if (!await ConfirmAsync($"'{row.CropName}' plan kalemini silmek istiyor musunuz?"))
        {
            return;
        }

        try
        {
            await _repo.DeletePlanItemAsync(row.Id);
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Plan kalemi silinemedi: " + ex.Message);
            return;
        }
        // The item form is reset before the lists reload, so the deleted item is no longer held
        // for editing.
        NewPlanItem_Click(sender, e);
        await RefreshAllAsync();
        await ShowMessageAsync("Plan kalemi silindi.");
    }

    /// <summary>
    /// The item's crop and variety must match an existing production batch.
    /// DetermineSuggestedOperation supplies the plan event type, the event type text and the
    /// suggested date. The production event is inserted first because its id is needed for the plan
    /// event that links back to it.
    /// </summary>
    private async void CreateProductionEvent_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (PlanItemsListBox.SelectedItem is not ProductionPlanItemRow item)
            {
                await ShowMessageAsync("Önce bir plan kalemi seçin.");
                return;
            }

            var suggestedBatchId = await _repo.FindSuggestedProductionBatchIdAsync(item.CropName, item.VarietyName);
            if (suggestedBatchId == null)
            {
                await ShowMessageAsync("Bu plan kalemi için eşleşen üretim partisi bulunamadı. Önce ilgili üretim partisini oluşturun.");
                return;
            }

            var (planEventType, eventTypeTr, suggestedDate) = DetermineSuggestedOperation(item);
            // If there is no suggested date, or ToDisplayDate yields null, today's date is used.
            var eventDate = ToDisplayDate(suggestedDate) ?? DisplayFormatter.InputDate(DateTime.Today);
            var description = $"Üretim Planlama modülünden oluşturuldu. Plan: {item.PlanNo}, Ürün: {item.CropName}, Çeşit: {item.VarietyName ?? "-"}";

            var productionEventId = await _productionEventsRepository.InsertAsync(
                suggestedBatchId.Value,
                eventTypeTr,
                eventDate,
                DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                description,
                _currentUser.AdSoyad,
                item.AreaId,
                "Kesin",
                MapPriorityToProductionEvent(item.Priority),
                item.PlannedQuantity,
                item.Unit,
                null,
                "TRY",
                null);

            // Records the link between the plan item and the new production event under the same
            // date and description.
            await _repo.InsertPlanEventAsync(item.Id, planEventType, eventDate, productionEventId, description);
            // Only the detail panel is refreshed here; the plan and item lists are not reloaded.
            await RefreshDetailPanelAsync(item);
            await ShowMessageAsync("Üretim olayı oluşturuldu ve plan kalemine bağlandı.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Üretim olayı oluşturulamadı: " + ex.Message);
        }
    }
}
