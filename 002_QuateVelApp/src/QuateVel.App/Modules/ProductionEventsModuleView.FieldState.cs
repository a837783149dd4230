/*
 * Shows or hides the per-type field panels of the production event form and keeps its derived
 * values current. RefreshSpecialFieldState reads the selected event type, toggles the panels, sets
 * the card title and hint, then recomputes the derived fields and copies consumable amount and
 * unit into the main inputs. UpdateDerivedDates fills the safe harvest date and drainage
 * percentage, then refreshes the biological lot status line. The consumable stock status line is
 * refreshed separately and asynchronously, because it asks the depot movements repository for the
 * lot's available quantity.
 */
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using QuateVel.App.Services;
using QuateVel.Data;
using QuateVel.Core;

namespace QuateVel.App.Modules;

public partial class ProductionEventsModuleView : UserControl
{
    private void RefreshSpecialFieldState()
    {
        // When nothing is selected, or the item is not an OptionItem, every flag below is false,
        // so the card and all panels are hidden and the title and hint fall to their default
        // branches.
        var selected = EventTypeBox.SelectedItem as OptionItem;
        var showChemical = selected?.Value == ChemicalEventType;
        var showFertilizer = selected?.Value == FertilizerEventType;
        var showBiological = selected?.Value == BiologicalEventType;
        var showBiotechnical = selected?.Value == BiotechnicalEventType;
        var showQuarantine = selected?.Value == QuarantineEventType;
        var showHarvest = selected?.Value == HarvestEventType;
        var showPackaging = selected?.Value == PackagingEventType;
        var showGrafting = selected?.Value == GraftingEventType;
        var showAnalysis = IsAnalysisEventType(selected?.Value);
        var showConsumableStock = IsConsumableStockEventType(selected?.Value);
        var showEcPh = selected?.Value == EcPhMeasurementEventType;
        var showNutrientSolution = selected?.Value == NutrientSolutionPreparationEventType;
        var showDrainage = selected?.Value == DrainageMeasurementEventType;

        // The card is shown only for the types listed in this expression; the consumable stock
        // panel is toggled on its own flag below.
        SpecialFieldsCard.IsVisible = showChemical || showFertilizer || showBiological || showBiotechnical || showQuarantine
            || showHarvest || showPackaging || showGrafting || showAnalysis
            || showEcPh || showNutrientSolution || showDrainage;
        ChemicalFieldsPanel.IsVisible = showChemical;
        ConsumableStockFieldsPanel.IsVisible = showConsumableStock;
        BiologicalFieldsPanel.IsVisible = showBiological;
        BiotechnicalFieldsPanel.IsVisible = showBiotechnical;
        QuarantineFieldsPanel.IsVisible = showQuarantine;
        EcPhMeasurementFieldsPanel.IsVisible = showEcPh;
        NutrientSolutionFieldsPanel.IsVisible = showNutrientSolution;
        DrainageMeasurementFieldsPanel.IsVisible = showDrainage;
        HarvestFieldsPanel.IsVisible = showHarvest;
        PackagingFieldsPanel.IsVisible = showPackaging;
        AnalysisFieldsPanel.IsVisible = showAnalysis;
        GraftingFieldsPanel.IsVisible = showGrafting;

        // Type constants are matched first, and the guarded discard catches the analysis types
        // that IsAnalysisEventType groups together; anything else gets the default title.
        SpecialFieldsTitle.Text = selected?.Value switch
        {
            ChemicalEventType => "Kimyasal Mücadele Alanları",
            FertilizerEventType => "Gübreleme Alanları",
            BiologicalEventType => "Biyolojik Mücadele Alanları",
            BiotechnicalEventType => "Biyoteknik Mücadele Alanları",
            QuarantineEventType => "Karantina Uygulaması Alanları",
            EcPhMeasurementEventType => "EC / pH Ölçüm Alanları",
            NutrientSolutionPreparationEventType => "Besin Çözeltisi Hazırlama Alanları",
            DrainageMeasurementEventType => "Drenaj Ölçüm Alanları",
            TankFillingEventType => "Tank Dolumu Alanları",
            TankCleaningEventType => "Tank Temizliği Alanları",
            SubstrateChangeEventType => "Substrat Değişimi Alanları",
            HarvestEventType => "Hasat Alanları",
            PackagingEventType => "Paketleme Alanları",
            GraftingEventType => "Aşılama Alanları",
            _ when IsAnalysisEventType(selected?.Value) => "Numune / Analiz Alanları",
            _ => "Zararlı Organizma Kontrolü Entegrasyonu"
        };

        // Unmatched or missing types get an empty hint rather than a default sentence.
        SpecialFieldsHint.Text = selected?.Value switch
        {
            ChemicalEventType => "İlaçlama kaydı Zararlı Organizma Kontrolü modülüne bitki koruma uygulaması olarak aktarılır.",
            FertilizerEventType => "Gübreleme için kullanılacak stok ürününü ve lotunu seçin. Kayıt sonrası stok otomatik düşülecektir.",
            BiologicalEventType => "Biyolojik mücadele kaydı seçilen biyolojik ajan lotundan stok düşerek otomatik eşitlenir.",
            BiotechnicalEventType => "Tuzak ve feromon bilgileri Zararlı Organizma Kontrolü kaydına otomatik işlenir.",
            QuarantineEventType => "Karantina süresi ve güvenli hasat tarihi otomatik hesaplanır.",
            EcPhMeasurementEventType => "Ölçüm noktasına göre EC, pH ve su sıcaklığı değerlerini kaydedin.",
            NutrientSolutionPreparationEventType => "Besin çözeltisi hazırlama bilgilerini tank ve hedef değerlerle birlikte kaydedin.",
            DrainageMeasurementEventType => "Verilen su, drenaj miktarı ve drenaj analiz değerlerini izleyin.",
            TankFillingEventType => "Tank dolumu ile ilgili miktar ve açıklama bilgilerini kayıt altına alın.",
            TankCleaningEventType => "Tank temizliği işlemini ilgili tank veya alanla ilişkilendirin.",
            SubstrateChangeEventType => "Substrat değişimi yapılan alan ve kullanılan miktar bilgilerini kaydedin.",
            HarvestEventType => "Hasat miktarı, kalite sınıfı ve depo aktarım bilgilerini izlenebilir şekilde kaydedin.",
            PackagingEventType => "Paketleme tipi, adet ve sevkiyat hazırlık bilgisini parti geçmişine ekleyin.",
            GraftingEventType => "Anaç, kalem ve başarı oranı bilgileri aşılamanın parti geçmişinde izlenmesini sağlar.",
            _ when IsAnalysisEventType(selected?.Value) => "Numune ve analiz bilgilerini laboratuvar sonucu ile birlikte kayıt altına alın.",
            _ => string.Empty
        };

        // Derived values and the main amount and unit inputs depend on the type just chosen, so
        // they are recomputed after every type change.
        UpdateDerivedDates();
        SyncConsumableFieldsToMainInputs();
    }

    private void UpdateDerivedDates()
    {
        var eventDate = ParseDate(DateBox.Text);
        if (!eventDate.HasValue)
        {
            // Without a valid event date no safe harvest date can be derived, so any earlier value
            // is cleared.
            QuarantineSafeHarvestDateBox.Text = string.Empty;
        }
        else
        {
            // The error marker on the chemical quarantine days box is reset here only when the
            // event date parses; with no date it keeps its previous state.
            ChemicalQuarantineDaysBox.Classes.Set("input-error", false);

            int? quarantineDays = TryParseNonNegativeInt(QuarantineDurationBox.Text);
            // The safe harvest date is the event date plus the quarantine days, shown with Turkish
            // day.month.year formatting; for example, event date 10.03.2024 with 7 days gives
            // 17.03.2024. A blank or unparsable day count leaves the field empty.
            QuarantineSafeHarvestDateBox.Text = quarantineDays.HasValue
                ? eventDate.Value.AddDays(quarantineDays.Value).ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR"))
                : string.Empty;
        }

        var drainageInput = ParseOptionalNumber(DrainageInputAmountBox.Text);
        var drainageOutput = ParseOptionalNumber(DrainageOutputAmountBox.Text);
        // A positive input amount is required so the division cannot be by zero. An output of zero
        // is allowed and yields 0.
        if (drainageInput.HasValue && drainageInput.Value > 0 && drainageOutput.HasValue)
        {
            // The drainage percentage is output over input times 100; for example, 200 given and
            // 50 drained gives 25, shown with 2 decimals.
            var percent = drainageOutput.Value / drainageInput.Value * 100d;
            DrainagePercentBox.Text = DisplayFormatter.InputNumber(percent, 2);
        }
        else
        {
            DrainagePercentBox.Text = string.Empty;
        }

        UpdateBiologicalLotStatus();
    }

    private void UpdateBiologicalLotStatus()
    {
        // With no lot selected, the status line is blanked instead of keeping the last lot's text.
        if (BiologicalLotBox.SelectedItem is not BiologicalAgentLotLookupRow lot)
        {
            BiologicalLotStatusBox.Text = string.Empty;
            return;
        }

        // The warning prefix is added only when the storage status is exactly "Kritik"; any other
        // value, including different casing, gets no prefix.
        var prefix = lot.SaklamaDurumu == "Kritik" ? "Dikkat: " : string.Empty;
        BiologicalLotStatusBox.Text = $"{prefix}{lot.SaklamaDurumu} | Kalan: {lot.KalanGun} gün | Stok: {DisplayFormatter.NumberText(lot.Miktar, 2)} {lot.Birim}";
    }

    private async Task UpdateConsumableStockLotStatusAsync()
    {
        if (ConsumableStockLotBox.SelectedItem is not StockLotOption lot)
        {
            ConsumableStockStatusBox.Text = string.Empty;
            return;
        }

        // The available quantity is read fresh from the repository on every call instead of being
        // taken from the cached lot option.
        var availableQuantity = await _depotMovementsRepository.GetAvailableStockLotQuantityAsync(lot.Id);
        // A blank or unparsable requested amount counts as zero, so it never flags a shortage.
        var requestedQuantity = ParseOptionalNumber(ConsumableAmountBox.Text) ?? 0d;
        // A shortage needs a positive request larger than the stock; for example, 8 requested
        // against 5 available is insufficient, while 5 against 5 is not.
        var insufficient = requestedQuantity > 0 && availableQuantity < requestedQuantity;
        var statusText = insufficient
            ? "Yetersiz stok"
            : "Mevcut stok";
        ConsumableStockStatusBox.Text = $"{statusText}: {DisplayFormatter.NumberText(availableQuantity, 2)} {lot.Unit}";
        // The error style is set or cleared on every call, so it follows the latest comparison.
        ConsumableStockStatusBox.Classes.Set("input-error", insufficient);
    }

    private void SyncConsumableFieldsToMainInputs()
    {
        var selectedType = (EventTypeBox.SelectedItem as OptionItem)?.Value;
        // For other event types the main amount and unit inputs are left untouched, so values
        // typed there directly are kept.
        if (!IsConsumableStockEventType(selectedType))
        {
            return;
        }

        // Trimmed copies are written, and a null consumable text becomes an empty main input.
        AmountBox.Text = ConsumableAmountBox.Text?.Trim() ?? string.Empty;
        UnitBox.Text = ConsumableUnitBox.Text?.Trim() ?? string.Empty;
    }
}
