/*
 * Validates the depot movement form, checks available stock for outgoing movement types, then
 * writes the movement through _repo and refreshes the view. Save runs its checks in order and
 * stops at the first failure, showing a message instead of writing. The shared _selectedMovement
 * field decides the write: when it is null a new record is inserted, and otherwise that record is
 * updated. After a successful write, the movement list and stock summary are reloaded before the
 * form is reset.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using QuateVel.App.Services;
using QuateVel.Data;
using Microsoft.Data.Sqlite;
using System;
using System.Linq;

namespace QuateVel.App.Modules;

public partial class DepotMovementsModuleView : UserControl
{
    /// <summary>
    /// Because this is async void, the surrounding try/catch keeps any exception from the
    /// repository or the dialogs from escaping to the caller, and reports it as a message instead.
    /// </summary>
    private async void Save()
    {
        try
        {
            var selectedBatch = BatchBox.SelectedItem as BatchOption;
            if (selectedBatch is null)
            {
                await ShowMessageAsync("Parti secmeden hareket girilemez.");
                return;
            }

            // Cancelled or destroyed batches accept no new movements, and this also applies when
            // an existing movement is edited.
            if (selectedBatch.Status is "İptal" or "İmha Edildi")
            {
                await ShowMessageAsync("Iptal veya imha edilmis partilere yeni hareket girilemez.");
                return;
            }

            var movementType = (MovementTypeBox.SelectedItem as OptionItem)?.Value;
            if (string.IsNullOrWhiteSpace(movementType))
            {
                await ShowMessageAsync("Hareket turu sec.");
                return;
            }

            // A comma is swapped for a dot before parsing with the invariant culture, so "2,5" and
            // "2.5" both give 2.5. Zero, negative or unparsable text is rejected.
            if (!double.TryParse((AmountBox.Text ?? string.Empty).Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            {
                await ShowMessageAsync("Pozitif bir miktar gir.");
                return;
            }

            var unit = UnitBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(unit))
            {
                await ShowMessageAsync("Birim bos olamaz.");
                return;
            }

            var date = DateBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(date))
            {
                await ShowMessageAsync("Tarih bos olamaz.");
                return;
            }

            var selectedDepot = DepotBox.SelectedItem as DepotOption;
            // A depot option with Id 0 counts as no choice, so sourceDepot and targetDepot are
            // null unless a real depot is picked.
            var sourceDepot = SourceDepotBox.SelectedItem is DepotOption { Id: not 0 } source ? source : null;
            var targetDepot = TargetDepotBox.SelectedItem is DepotOption { Id: not 0 } target ? target : null;

            if (selectedDepot is null)
            {
                await ShowMessageAsync("Bir depo sec.");
                return;
            }

            if (movementType == "DepolarArasiTransfer")
            {
                if (sourceDepot is null || sourceDepot.Id == 0 || targetDepot is null || targetDepot.Id == 0)
                {
                    await ShowMessageAsync("Transfer icin kaynak ve hedef depo sec.");
                    return;
                }

                if (sourceDepot.Id == targetDepot.Id)
                {
                    await ShowMessageAsync("Kaynak ve hedef depo ayni olamaz.");
                    return;
                }
            }

            if (movementType is "KarantinaDeposuGiris" or "KarantinaDeposuCikis")
            {
                // Quarantine entry checks the main selected depot, while quarantine exit checks
                // the source depot. A null candidate has no Type, so it fails the ordinal
                // comparison and is rejected.
                var quarantineDepotCandidate = movementType == "KarantinaDeposuGiris" ? selectedDepot : sourceDepot;
                if (!string.Equals(quarantineDepotCandidate?.Type, "Karantina", StringComparison.Ordinal))
                {
                    await ShowMessageAsync("Karantina hareketleri yalnizca Tur = Karantina depolarda kullanilabilir.");
                    return;
                }
            }

            if (selectedBatch.Status == "Karantina" && movementType is "DepodanCikis" or "SevkiyatHazirlama")
            {
                await ShowMessageAsync("Karantinadaki parti icin normal cikis hareketi engellidir.");
                return;
            }

            // Picks the depot whose stock must cover the amount. Exit-like types use the source
            // depot, falling back to the main depot. A transfer uses its source, which is non-null
            // after the earlier check. Any other type yields 0, which skips the stock check.
            long enforcedDepotId = movementType switch
            {
                "DepodanCikis" => sourceDepot?.Id ?? selectedDepot.Id,
                "SevkiyatHazirlama" => sourceDepot?.Id ?? selectedDepot.Id,
                "FireCikis" => sourceDepot?.Id ?? selectedDepot.Id,
                "ImhaCikis" => sourceDepot?.Id ?? selectedDepot.Id,
                "KarantinaDeposuCikis" => sourceDepot?.Id ?? selectedDepot.Id,
                "DepolarArasiTransfer" => sourceDepot?.Id ?? 0,
                _ => 0
            };

            if (enforcedDepotId != 0)
            {
                var availableStock = await _repo.GetAvailableStockAsync(selectedBatch.Id, enforcedDepotId, unit);

                // When editing an outgoing movement of the same batch and unit from the same
                // depot, its own quantity is added back. For example, editing a 10-unit exit with
                // 5 available checks the new amount against 15.
                if (_selectedMovement is not null
                    && _selectedMovement.PartiId == selectedBatch.Id
                    && string.Equals(_selectedMovement.Birim, unit, StringComparison.Ordinal)
                    && (_selectedMovement.KaynakDepoId ?? _selectedMovement.DepoId) == enforcedDepotId
                    && _selectedMovement.HareketTuru is "DepodanCikis" or "DepolarArasiTransfer" or "KarantinaDeposuCikis" or "SevkiyatHazirlama" or "FireCikis" or "ImhaCikis")
                {
                    availableStock += _selectedMovement.Miktar;
                }

                if (availableStock < amount)
                {
                    await ShowMessageAsync("Depodan cikis/transfer icin yeterli stok yok.");
                    return;
                }
            }

            var responsible = ResponsibleBox.Text?.Trim();
            var documentNo = DocumentNoBox.Text?.Trim();
            var description = DescriptionBox.Text?.Trim();
            // With no status item selected, the status falls back to "Kesin".
            var status = (StatusBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Kesin";
            var time = TimeBox.Text?.Trim();
            // Only a transfer stores the target depot as the record's depot. Every other type
            // stores the main selected depot.
            var enforcedTargetDepotId = movementType == "DepolarArasiTransfer" ? targetDepot?.Id ?? selectedDepot.Id : selectedDepot.Id;
            // The enforced stock depot is stored as the source when there is one. Otherwise the
            // picked source depot is stored, which may be null.
            var enforcedSourceDepotId = enforcedDepotId != 0 ? enforcedDepotId : sourceDepot?.Id;

            if (_selectedMovement is null)
            {
                // The license check only guards creating new records. Updates skip it, and a
                // failed check returns without writing.
                if (!await AppLicenseService.EnsureFeatureAsync(this, LicenseFeature.KayitOlusturma))
                    return;

                await _repo.InsertAsync(
                    selectedBatch.Id,
                    enforcedTargetDepotId,
                    movementType,
                    date,
                    time,
                    amount,
                    unit,
                    enforcedSourceDepotId,
                    targetDepot?.Id,
                    responsible,
                    documentNo,
                    description,
                    status);
            }
            else
            {
                await _repo.UpdateAsync(
                    _selectedMovement.Id,
                    selectedBatch.Id,
                    enforcedTargetDepotId,
                    movementType,
                    date,
                    time,
                    amount,
                    unit,
                    enforcedSourceDepotId,
                    targetDepot?.Id,
                    responsible,
                    documentNo,
                    description,
                    status);
            }

            // Reloading happens before ResetForm, so the refreshed list and stock summary show the
            // saved record before the form is cleared.
            await ReloadAsync();
            await ReloadStockSummaryAsync();
            ResetForm();
            await ShowMessageAsync("Kayit basarili.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Hata: {ex.Message}");
        }
    }
}
