/*
 * Validates the production event form and saves it, then keeps the linked biological agent usage
 * and plant health records in step with the saved event. SaveAsync checks the selected batch,
 * event type, date and amount, and asks the repository about duplicates. BuildSpecialData then
 * builds drafts for the chosen type, consumable stock is validated, and
 * SaveProductionEventWithMovementAsync is called with the editing id or null. The returned event
 * id drives the follow-up syncs, and on success the recent event types, the list and the form are
 * refreshed. Failures end in a message shown to the user rather than an exception leaving the
 * method.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Layout;
using QuateVel.App.Services;
using QuateVel.Data;
using QuateVel.Licensing;
using Microsoft.Data.Sqlite;

namespace QuateVel.App.Modules;

public partial class ProductionEventsModuleView : UserControl
{
    /// <summary>
    /// Each validation failure shows a message and returns before anything is written. The outer
    /// catch turns any other exception into a message prefixed with Hata.
    /// </summary>
    private async Task SaveAsync()
    {
        try
        {
            // A batch must be chosen first because its Durum and BaslangicTarihi drive the rules
            // that follow.
            if (BatchBox.SelectedItem is not BatchOption batch)
            {
                await ShowMessageAsync("Olay için bir parti seç.");
                return;
            }

            var eventType = (EventTypeBox.SelectedItem as OptionItem)?.Value;
            var eventDateText = DateBox.Text?.Trim();
            var eventTimeText = TimeBox.Text?.Trim();

            if (string.IsNullOrWhiteSpace(eventType))
            {
                await ShowMessageAsync("Olay türü boş olamaz.");
                return;
            }

            // A null result from ParseDate rejects the text. The trimmed raw text, not the parsed
            // DateTime, is what goes to the duplicate check and the save.
            if (string.IsNullOrWhiteSpace(eventDateText) || ParseDate(eventDateText) is not DateTime eventDate)
            {
                await ShowMessageAsync("Geçerli bir tarih gir.");
                return;
            }

            // Only the date parts are compared, so an event on the batch's start day passes. If
            // BaslangicTarihi does not parse, this rule is skipped rather than failing.
            if (DateTime.TryParse(batch.BaslangicTarihi, out var batchStart) && eventDate.Date < batchStart.Date)
            {
                await ShowMessageAsync("Olay tarihi partinin başlangıç tarihinden önce olamaz.");
                return;
            }

            // Batches with either of these two Durum values take no new events of any type.
            if (batch.Durum is "İptal" or "İmha Edildi")
            {
                await ShowMessageAsync("İptal veya imha edilmis partilere yeni olay girilemez.");
                return;
            }

            // A batch whose Durum equals QuarantineEventType blocks only the three outbound types.
            // Every other type still goes through.
            if (batch.Durum == QuarantineEventType &&
                (eventType == "Satis" || eventType == "Sevkiyat" || eventType == "DepodanCikis"))
            {
                await ShowMessageAsync("Karantinadaki partide satış, sevkiyat ve depodan çıkış olayları engellidir.");
                return;
            }

            // A completed batch accepts only the two listed types. All other types are refused.
            if (batch.Durum == "Tamamlandı" && eventType is not "Gozlem" and not "KaliteKontrol")
            {
                await ShowMessageAsync("Tamamlanmış partide yalnızca Gözlem ve Kalite Kontrol olayları girilebilir.");
                return;
            }

            // _editingId is passed along with the raw date and time text, which may be null for
            // time, so the repository can tell an edit from a new record.
            var duplicateExists = await _repo.ExistsDuplicateAsync(
                batch.Id,
                eventType,
                eventDateText,
                eventTimeText,
                _editingId);

            if (duplicateExists)
            {
                await ShowMessageAsync("Aynı parti, olay türü, tarih ve saat kombinasyonu zaten mevcut.");
                return;
            }

            // Unselected status and priority default to Kesin and Normal.
            var status = (StatusBox.SelectedItem as OptionItem)?.Value ?? "Kesin";
            var priority = (PriorityBox.SelectedItem as OptionItem)?.Value ?? "Normal";
            // An empty responsible field falls back to the current user's name.
            var responsiblePerson = NullIfWhiteSpace(ResponsibleBox.Text) ?? _currentUser.AdSoyad;
            var description = NullIfWhiteSpace(DescriptionBox.Text);
            var unit = NullIfWhiteSpace(UnitBox.Text);
            var currency = NullIfWhiteSpace(CurrencyBox.Text) ?? "TRY";
            var locationDescription = NullIfWhiteSpace(LocationDescriptionBox.Text);
            var selectedArea = AreaBox.SelectedItem as AreaOption;
            // Both no selection and the all-areas option are stored as a null area.
            long? areaId = selectedArea is null || selectedArea.IsAll ? null : selectedArea.Id;

            var amountText = AmountBox.Text;
            // For consumable stock types, the dedicated inputs replace the main amount and unit
            // even when they are blank. Their values are then copied back into the main inputs.
            if (IsConsumableStockEventType(eventType))
            {
                amountText = ConsumableAmountBox.Text;
                unit = NullIfWhiteSpace(ConsumableUnitBox.Text);
                SyncConsumableFieldsToMainInputs();
            }
            // Harvest and packaging use their own boxes only when no amount was entered, and ??=
            // keeps a unit already given. Example: AmountBox and UnitBox empty, HarvestAmountBox
            // 12 and HarvestUnitBox kg give an amount of 12 with unit kg.
            if (string.IsNullOrWhiteSpace(amountText))
            {
                switch (eventType)
                {
                    case HarvestEventType:
                        amountText = HarvestAmountBox.Text;
                        unit ??= NullIfWhiteSpace(HarvestUnitBox.Text);
                        break;
                    case PackagingEventType:
                        amountText = PackagingTotalAmountBox.Text;
                        unit ??= NullIfWhiteSpace(PackagingUnitBox.Text);
                        break;
                }
            }

            double? amount = null;
            if (!string.IsNullOrWhiteSpace(amountText))
            {
                // NormalizeNumber runs before the invariant-culture parse. NumberStyles.Any also
                // accepts a leading sign, which is why negatives need the separate check below.
                if (!double.TryParse(NormalizeNumber(amountText), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsedAmount))
                {
                    await ShowMessageAsync("Geçerli bir miktar gir.");
                    return;
                }

                if (parsedAmount < 0)
                {
                    await ShowMessageAsync("Negatif miktar girilemez.");
                    return;
                }

                amount = parsedAmount;
                // A unit is required only when an amount was given. An event with no amount may
                // have no unit.
                if (string.IsNullOrWhiteSpace(unit))
                {
                    await ShowMessageAsync("Miktar girildiyse birim de girilmeli.");
                    return;
                }
            }

            // Cost is read from its own box, separately from the amount parsing above.
            var cost = ParseNonNegativeCost(CostBox.Text);
            var specialData = BuildSpecialData(
                eventType,
                batch,
                areaId,
                eventDate,
                amount,
                unit,
                responsiblePerson,
                description);

            // When editing, the existing movement for this event is looked up so its id can be
            // passed to the stock check. Any exception the check raises reaches the outer catch
            // and stops the save.
            if (specialData.ConsumableStockMovementDraft is not null)
            {
                DepotMovementRow? currentMovement = null;
                if (_editingId.HasValue)
                {
                    currentMovement = await _depotMovementsRepository.GetMovementBySourceAsync(
                        "ProductionEvents",
                        _editingId.Value,
                        null);
                }

                await _depotMovementsRepository.ValidateAvailableStockAsync(
                    specialData.ConsumableStockMovementDraft.StockLotId,
                    specialData.ConsumableStockMovementDraft.Amount,
                    currentMovement?.Id);
            }
            // The licence check applies only to new records, so edits skip it. A refusal returns
            // here without a message.
            if (!_editingId.HasValue &&
                !await AppLicenseService.EnsureFeatureAsync(this, LicenseFeature.KayitOlusturma))
            {
                return;
            }

            // The two branches differ only in the first argument: null creates a record and the
            // editing id updates one. Either way the returned id keys the syncs below.
            var savedEventId = _editingId is null
                ? await SaveProductionEventWithMovementAsync(
                    null,
                    batch,
                    eventType,
                    eventDateText!,
                    eventTimeText,
                    description,
                    responsiblePerson,
                    areaId,
                    status,
                    priority,
                    amount,
                    unit,
                    cost,
                    currency,
                    locationDescription,
                    specialData)
                : await SaveProductionEventWithMovementAsync(
                    _editingId.Value,
                    batch,
                    eventType,
                    eventDateText!,
                    eventTimeText,
                    description,
                    responsiblePerson,
                    areaId,
                    status,
                    priority,
                    amount,
                    unit,
                    cost,
                    currency,
                    locationDescription,
                    specialData);
            // The warning text starts with a space so it can be appended directly to the success
            // message.
            string? operationalWarning = null;

            try
            {
                // With no biological draft, any usage tied to this event is removed and its stock
                // restored. This also clears the usage when an edit changes the event type.
                if (specialData.BiologicalUsageDraft is null)
                {
                    await _biologicalAgentsRepository.RemoveUsageByProductionEventAsync(savedEventId, restoreStock: true);
                }
                else
                {
                    var syncResult = await _biologicalAgentsRepository.UpsertUsageFromProductionEventAsync(new BiologicalAgentUsageSyncRequest(
                        savedEventId,
                        batch.Id,
                        areaId,
                        specialData.BiologicalUsageDraft.ProductId,
                        specialData.BiologicalUsageDraft.LotId,
                        specialData.BiologicalUsageDraft.TargetPest,
                        specialData.BiologicalUsageDraft.UsedAmount,
                        specialData.BiologicalUsageDraft.Unit,
                        specialData.BiologicalUsageDraft.ApplicationDate,
                        specialData.BiologicalUsageDraft.ControlPeriod,
                        specialData.BiologicalUsageDraft.Notes));
                    // A Kritik lot status takes precedence over empty stock, so at most one
                    // warning is shown.
                    if (syncResult.LotStatus == "Kritik")
                    {
                        operationalWarning = " Seçilen biyolojik ajan lotu kritik raf ömrü seviyesinde.";
                    }
                    else if (syncResult.IsZeroStock)
                    {
                        operationalWarning = " Seçilen biyolojik ajan lotu stokta tükendi.";
                    }
                }

                // Plant health follows the same pattern: no draft soft-deletes the linked record,
                // and a draft inserts or updates it.
                if (specialData.SyncDraft is null)
                {
                    await _plantHealthRepository.SoftDeleteByProductionEventAsync(savedEventId);
                }
                else
                {
                    await _plantHealthRepository.UpsertFromProductionEventAsync(new PlantHealthSyncRequest(
                        savedEventId,
                        batch.Id,
                        areaId,
                        batch.ProductName,
                        specialData.SyncDraft.PestOrDiseaseName,
                        specialData.SyncDraft.UsedProductName,
                        specialData.SyncDraft.ActiveIngredient,
                        (specialData.SyncDraft.OverrideDate ?? eventDate).ToString("dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")),
                        specialData.SyncDraft.Dose,
                        specialData.SyncDraft.UsedAmount,
                        specialData.SyncDraft.Unit,
                        _currentUser.Id,
                        responsiblePerson,
                        specialData.SyncDraft.QuarantineDays,
                        specialData.SyncDraft.SafeHarvestDate,
                        specialData.SyncDraft.Notes));
                }
            }
            catch (Exception syncEx)
            {
                // If either sync throws, the event stays saved but its biological usage is removed
                // with stock restored. The view then reloads and reports the partial result
                // instead of continuing on the success path.
                await _biologicalAgentsRepository.RemoveUsageByProductionEventAsync(savedEventId, restoreStock: true);
                await ReloadAsync();
                ResetForm();
                await ShowMessageAsync("Üretim olayı kaydedildi ancak Zararlı Organizma Kontrolü kaydı eşitlenemedi: " + syncEx.Message);
                return;
            }

            // The type is recorded as recent only after a full success, and the picker is rebuilt
            // from the returned preferences.
            _eventTypePreferences = await _eventTypePreferencesService.RegisterRecentAsync(_currentUser.Id, eventType);
            RefreshEventTypePicker();
            await ReloadAsync();
            ResetForm();
            await ShowMessageAsync("Kayıt başarılı." + operationalWarning);
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Hata: " + ex.Message);
        }
    }
}
