/*
 * Builds and fills the production event form: it turns the consumable stock selectors into a stock
 * movement draft, loads saved key/value detail rows back into the type-specific fields, resets the
 * form, and provides small parse and display helpers. ApplySpecialDetails first clears the special
 * text fields without touching combo selections. It then writes each detail value into its control
 * and reloads the dependent biological, consumable and nutrient pickers, passing along the ids it
 * read. Validation helpers throw InvalidOperationException with a message naming the field, so a
 * caller can catch it and show it. The number parsers accept either a comma or a dot as the
 * decimal separator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using QuateVel.App.Services;
using QuateVel.Core;
using QuateVel.Data;
using QuateVel.Licensing;

namespace QuateVel.App.Modules;

public partial class ProductionEventsModuleView : UserControl
{
    /// <summary>
    /// Checks the inputs in a fixed order: stock item, lot, the lot's depot, then a positive
    /// quantity, then the unit. The first failure throws, so later fields are not checked. The
    /// notes combine the description with labelled values, and any label whose value is blank is
    /// left out.
    /// </summary>
    private ConsumableStockMovementDraft BuildConsumableStockMovementDraft(string eventType, BatchOption batch, string responsible, string? description)
    {
        var stockItem = ConsumableStockItemBox.SelectedItem as StockItemOption
            ?? throw new InvalidOperationException("Depo ürünü seçin.");
        var stockLot = ConsumableStockLotBox.SelectedItem as StockLotOption
            ?? throw new InvalidOperationException("Stok lotu seçin.");
        // The draft needs a non-null depot id, and the later stockLot.DepotId.Value relies on this
        // check having passed.
        if (stockLot.DepotId is null)
        {
            throw new InvalidOperationException("Seçilen stok lotu bir depoya bağlı değil.");
        }

        // A comma is accepted as the decimal separator, so "2,5" gives 2.5. Blank, zero, negative
        // or non-numeric text throws.
        var usedQuantity = ParseRequiredPositiveNumber(ConsumableAmountBox.Text, "Kullanılan miktar");
        var unit = RequireText(ConsumableUnitBox.Text, "Birim");
        // If responsible is only whitespace, NullIfWhiteSpace turns it into null and BuildNotes
        // drops that pair, so no empty label appears in the notes.
        var notes = BuildNotes(
            description,
            ("Üretim Olayı", DisplayEventType(eventType)),
            ("Parti", batch.DisplayName),
            ("Depo Ürünü", stockItem.DisplayName),
            ("Lot", stockLot.DisplayName),
            ("Sorumlu", NullIfWhiteSpace(responsible)));

        return new ConsumableStockMovementDraft(
            stockItem.Id,
            stockItem.DisplayName,
            stockLot.Id,
            stockLot.DisplayName,
            stockLot.DepotId.Value,
            usedQuantity,
            unit,
            notes);
    }

    /// <summary>
    /// Loads a saved event's detail rows into the type-specific controls. The reset must come first
    /// so text from a previously shown event does not remain. It passes clearSelection false, so
    /// the combo selections stay as they are until the detail values below set them.
    /// </summary>
    private async Task ApplySpecialDetails(IReadOnlyList<ProductionEventDetailRow> details)
    {
        ResetSpecialFields(clearSelection: false);

        // Blank keys are dropped and keys are compared case-insensitively. When keys repeat, the
        // first row wins: rows "Doz"=5 and "doz"=7 give Doz → 5.
        var map = details
            .Where(x => !string.IsNullOrWhiteSpace(x.Anahtar))
            .GroupBy(x => x.Anahtar, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First().Deger, StringComparer.OrdinalIgnoreCase);

        // GetDetail returns "" for a missing key, so fields belonging to other event types end up
        // empty rather than keeping old text.
        ChemicalProductBox.Text = GetDetail(map, "BitkiKorumaUrunu");
        ChemicalActiveIngredientBox.Text = GetDetail(map, "EtkenMadde");
        ChemicalTargetBox.Text = GetDetail(map, "ZararliHastalik");
        ChemicalDoseBox.Text = GetDetail(map, "Doz");
        // The same "KarantinaSuresiGun" key is also read into QuarantineDurationBox below. In the
        // same way, "KontrolPeriyodu" and "HedefZararli" feed both the biological and biotechnical
        // boxes, and "FireMiktari" feeds both the harvest and grafting boxes.
        ChemicalQuarantineDaysBox.Text = GetDetail(map, "KarantinaSuresiGun");

        EcPhMeasurementPointBox.Text = GetDetail(map, "OlcumNoktasi");
        EcPhValueBox.Text = GetDetail(map, "EcDegeri");
        PhValueBox.Text = GetDetail(map, "PhDegeri");
        WaterTemperatureBox.Text = GetDetail(map, "SuSicakligi");
        EcPhAreaBox.Text = GetDetail(map, "TankAlan");
        EcPhNotesBox.Text = GetDetail(map, "EcPhNotu");

        BiologicalTargetBox.Text = GetDetail(map, "HedefZararli");
        BiologicalControlPeriodBox.Text = GetDetail(map, "KontrolPeriyodu");
        long? desiredProductId = null;
        // Ids are stored as invariant integer text. If a value does not parse, the product
        // selection is left unchanged. If it parses but matches no option, FirstOrDefault sets the
        // selection to null.
        if (long.TryParse(GetDetail(map, "BiyolojikAjanUrunId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedBiologicalProductId))
        {
            desiredProductId = parsedBiologicalProductId;
            BiologicalProductBox.SelectedItem = _biologicalProductOptions.FirstOrDefault(x => x.Id == parsedBiologicalProductId);
        }

        long? desiredLotId = null;
        if (long.TryParse(GetDetail(map, "BiyolojikAjanPartiId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedLotId))
        {
            desiredLotId = parsedLotId;
        }

        // Lots are reloaded only when a product id was parsed. The stored lot id, which may be
        // null, is handed to the loader together with it.
        if (desiredProductId.HasValue)
        {
            await LoadBiologicalLotsAsync(desiredProductId, desiredLotId);
        }

        var trapType = GetDetail(map, "TuzakTuru");
        // If the stored trap type is missing or unknown, the first option is used instead, so
        // TrapTypeOptions must not be empty.
        BiotechnicalTrapTypeBox.SelectedItem = TrapTypeOptions.FirstOrDefault(x => x.Value == trapType) ?? TrapTypeOptions[0];
        BiotechnicalPheromoneBox.Text = GetDetail(map, "FeromonTuru");
        BiotechnicalSetupDateBox.Text = GetDetail(map, "KurulumTarihi");
        BiotechnicalControlPeriodBox.Text = GetDetail(map, "KontrolPeriyodu");
        BiotechnicalTargetBox.Text = GetDetail(map, "HedefZararli");

        QuarantineReasonBox.Text = GetDetail(map, "KarantinaSebebi");
        QuarantineDurationBox.Text = GetDetail(map, "KarantinaSuresiGun");
        QuarantineSafeHarvestDateBox.Text = GetDetail(map, "GuvenliHasatTarihi");

        HarvestAmountBox.Text = GetDetail(map, "HasatMiktari");
        HarvestUnitBox.Text = GetDetail(map, "HasatBirimi");
        HarvestQualityBox.Text = GetDetail(map, "KaliteSinifi");
        HarvestWasteBox.Text = GetDetail(map, "FireMiktari");
        // The checkbox is set only when the stored value equals "Evet", ignoring case. Any other
        // value, or no value, leaves it unchecked.
        HarvestTransferToDepotBox.IsChecked = string.Equals(GetDetail(map, "DepoyaAktarilsin"), "Evet", StringComparison.OrdinalIgnoreCase);
        HarvestDepotBox.Text = GetDetail(map, "Depo");
        HarvestNotesBox.Text = GetDetail(map, "HasatNotu");

        PackagingTypeBox.Text = GetDetail(map, "PaketTipi");
        PackagingCountBox.Text = GetDetail(map, "PaketAdedi");
        PackagingTotalAmountBox.Text = GetDetail(map, "ToplamMiktar");
        PackagingUnitBox.Text = GetDetail(map, "PaketBirimi");
        PackagingReadyForShipmentBox.IsChecked = string.Equals(GetDetail(map, "SevkiyataHazir"), "Evet", StringComparison.OrdinalIgnoreCase);
        PackagingNotesBox.Text = GetDetail(map, "PaketlemeNotu");

        AnalysisSampleTypeBox.Text = GetDetail(map, "NumuneTuru");
        AnalysisSampleAreaBox.Text = GetDetail(map, "NumuneAlinanAlan");
        AnalysisTypeBox.Text = GetDetail(map, "AnalizTuru");
        AnalysisLabBox.Text = GetDetail(map, "Laboratuvar");
        AnalysisResultBox.Text = GetDetail(map, "Sonuc");
        AnalysisNotesBox.Text = GetDetail(map, "AnalizNotu");

        GraftingRootstockBox.Text = GetDetail(map, "AnacBitki");
        GraftingScionBox.Text = GetDetail(map, "KalemCesit");
        GraftingMethodBox.Text = GetDetail(map, "AsilamaYontemi");
        GraftingDateBox.Text = GetDetail(map, "AsilamaTarihi");
        GraftingSuccessRateBox.Text = GetDetail(map, "BasariOrani");
        GraftingWasteBox.Text = GetDetail(map, "FireMiktari");
        GraftingNotesBox.Text = GetDetail(map, "AsilamaNotu");

        NutrientTankBox.Text = GetDetail(map, "BesinTanki");
        NutrientPreparedAmountBox.Text = GetDetail(map, "HazirlananMiktar");
        NutrientPreparedUnitBox.Text = GetDetail(map, "HazirlananBirim");
        NutrientTargetEcBox.Text = GetDetail(map, "HedefEc");
        NutrientTargetPhBox.Text = GetDetail(map, "HedefPh");
        NutrientUsedAmountBox.Text = GetDetail(map, "KullanilanGubreMiktari");
        NutrientNotesBox.Text = GetDetail(map, "BesinCozeltisiNotu");

        DrainageAreaBox.Text = GetDetail(map, "DrenajAlani");
        DrainageInputAmountBox.Text = GetDetail(map, "VerilenSuMiktari");
        DrainageOutputAmountBox.Text = GetDetail(map, "DrenajMiktari");
        DrainagePercentBox.Text = GetDetail(map, "DrenajYuzdesi");
        DrainageEcBox.Text = GetDetail(map, "DrenajEc");
        DrainagePhBox.Text = GetDetail(map, "DrenajPh");
        DrainageNotesBox.Text = GetDetail(map, "DrenajNotu");

        long? desiredConsumableStockItemId = null;
        if (long.TryParse(GetDetail(map, "StokUrunId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedConsumableStockItemId))
        {
            desiredConsumableStockItemId = parsedConsumableStockItemId;
        }

        long? desiredConsumableStockLotId = null;
        if (long.TryParse(GetDetail(map, "StokLotId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedConsumableStockLotId))
        {
            desiredConsumableStockLotId = parsedConsumableStockLotId;
        }

        ConsumableAmountBox.Text = GetDetail(map, "StokKullanilanMiktar");
        ConsumableUnitBox.Text = GetDetail(map, "StokBirim");
        // The consumable stock lists are reloaded only for the event types that
        // IsConsumableStockEventType accepts. The amount and unit text above are filled in
        // whatever the event type.
        if (IsConsumableStockEventType((EventTypeBox.SelectedItem as OptionItem)?.Value))
        {
            await LoadConsumableStockItemsAsync((EventTypeBox.SelectedItem as OptionItem)?.Value, desiredConsumableStockItemId, desiredConsumableStockLotId);
        }

        long? desiredNutrientStockItemId = null;
        if (long.TryParse(GetDetail(map, "KullanilanGubreStokUrunuId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedNutrientStockItemId))
        {
            desiredNutrientStockItemId = parsedNutrientStockItemId;
        }

        // Nutrient stock items are reloaded only for the nutrient solution preparation event type.
        // The parsed id, or null, is passed along.
        if ((EventTypeBox.SelectedItem as OptionItem)?.Value == NutrientSolutionPreparationEventType)
        {
            await LoadNutrientStockItemsAsync(NutrientSolutionPreparationEventType, desiredNutrientStockItemId);
        }
    }

    /// <summary>
    /// Returns the form to its blank state. It clears _editingId and the list selection, and sets
    /// the date to today, the time to the current HH:mm, status and priority to index 1, and the
    /// currency to "TRY".
    /// </summary>
    private void ResetForm()
    {
        _editingId = null;
        EventsListBox.SelectedItem = null;
        // Index -1 leaves the batch picker empty when there are no batch options.
        BatchBox.SelectedIndex = _batchOptions.Count > 0 ? 0 : -1;
        RefreshEventTypePicker();
        DateBox.Text = DisplayFormatter.InputDate(DateTime.Today);
        TimeBox.Text = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
        ResponsibleBox.Text = string.Empty;
        StatusBox.SelectedIndex = 1;
        PriorityBox.SelectedIndex = 1;
        AmountBox.Text = string.Empty;
        UnitBox.Text = string.Empty;
        DescriptionBox.Text = string.Empty;
        CostBox.Text = string.Empty;
        CurrencyBox.Text = "TRY";
        LocationDescriptionBox.Text = string.Empty;
        AreaBox.SelectedIndex = 0;
        // The special fields are reset before RefreshSpecialFieldState runs, so the refresh sees
        // the cleared values.
        ResetSpecialFields(clearSelection: true);
        RefreshSpecialFieldState();
    }

    /// <summary>
    /// Empties every special text box and unchecks both checkboxes. Combo selections change only
    /// when clearSelection is true, and each then goes to its first item, or to -1 when empty. The
    /// product boxes are checked against their option lists, while the lot boxes are checked
    /// against their own ItemCount.
    /// </summary>
    private void ResetSpecialFields(bool clearSelection)
    {
        ChemicalProductBox.Text = string.Empty;
        ChemicalActiveIngredientBox.Text = string.Empty;
        ChemicalTargetBox.Text = string.Empty;
        ChemicalDoseBox.Text = string.Empty;
        ChemicalQuarantineDaysBox.Text = string.Empty;

        EcPhMeasurementPointBox.Text = string.Empty;
        EcPhValueBox.Text = string.Empty;
        PhValueBox.Text = string.Empty;
        WaterTemperatureBox.Text = string.Empty;
        EcPhAreaBox.Text = string.Empty;
        EcPhNotesBox.Text = string.Empty;

        BiologicalTargetBox.Text = string.Empty;
        BiologicalControlPeriodBox.Text = string.Empty;
        // The lot and stock status boxes are cleared here but are not set by ApplySpecialDetails.
        BiologicalLotStatusBox.Text = string.Empty;
        if (clearSelection)
        {
            BiologicalProductBox.SelectedIndex = _biologicalProductOptions.Count > 0 ? 0 : -1;
            BiologicalLotBox.SelectedIndex = BiologicalLotBox.ItemCount > 0 ? 0 : -1;
        }

        BiotechnicalPheromoneBox.Text = string.Empty;
        BiotechnicalSetupDateBox.Text = string.Empty;
        BiotechnicalControlPeriodBox.Text = string.Empty;
        BiotechnicalTargetBox.Text = string.Empty;
        if (clearSelection)
        {
            BiotechnicalTrapTypeBox.SelectedIndex = 0;
        }

        ConsumableAmountBox.Text = string.Empty;
        ConsumableUnitBox.Text = string.Empty;
        ConsumableStockStatusBox.Text = string.Empty;
        if (clearSelection)
        {
            ConsumableStockItemBox.SelectedIndex = _stockItemOptions.Count > 0 ? 0 : -1;
            ConsumableStockLotBox.SelectedIndex = ConsumableStockLotBox.ItemCount > 0 ? 0 : -1;
        }

        QuarantineReasonBox.Text = string.Empty;
        QuarantineDurationBox.Text = string.Empty;
        QuarantineSafeHarvestDateBox.Text = string.Empty;

        NutrientTankBox.Text = string.Empty;
        NutrientPreparedAmountBox.Text = string.Empty;
        NutrientPreparedUnitBox.Text = string.Empty;
        NutrientTargetEcBox.Text = string.Empty;
        NutrientTargetPhBox.Text = string.Empty;
        NutrientUsedAmountBox.Text = string.Empty;
        NutrientNotesBox.Text = string.Empty;

        DrainageAreaBox.Text = string.Empty;
        DrainageInputAmountBox.Text = string.Empty;
        DrainageOutputAmountBox.Text = string.Empty;
        DrainagePercentBox.Text = string.Empty;
        DrainageEcBox.Text = string.Empty;
        DrainagePhBox.Text = string.Empty;
        DrainageNotesBox.Text = string.Empty;
        if (clearSelection)
        {
            NutrientStockItemBox.SelectedIndex = _nutrientStockItemOptions.Count > 0 ? 0 : -1;
        }

        HarvestAmountBox.Text = string.Empty;
        HarvestUnitBox.Text = string.Empty;
        HarvestQualityBox.Text = string.Empty;
        HarvestWasteBox.Text = string.Empty;
        HarvestTransferToDepotBox.IsChecked = false;
        HarvestDepotBox.Text = string.Empty;
        HarvestNotesBox.Text = string.Empty;

        PackagingTypeBox.Text = string.Empty;
        PackagingCountBox.Text = string.Empty;
        PackagingTotalAmountBox.Text = string.Empty;
        PackagingUnitBox.Text = string.Empty;
        PackagingReadyForShipmentBox.IsChecked = false;
        PackagingNotesBox.Text = string.Empty;

        AnalysisSampleTypeBox.Text = string.Empty;
        AnalysisSampleAreaBox.Text = string.Empty;
        AnalysisTypeBox.Text = string.Empty;
        AnalysisLabBox.Text = string.Empty;
        AnalysisResultBox.Text = string.Empty;
        AnalysisNotesBox.Text = string.Empty;

        GraftingRootstockBox.Text = string.Empty;
        GraftingScionBox.Text = string.Empty;
        GraftingMethodBox.Text = string.Empty;
        GraftingDateBox.Text = string.Empty;
        GraftingSuccessRateBox.Text = string.Empty;
        GraftingWasteBox.Text = string.Empty;
        GraftingNotesBox.Text = string.Empty;
    }

    /// <summary>
    /// When this control sits inside a Window, that window is passed as the dialog owner. Otherwise
    /// the overload without an owner is used.
    /// </summary>
    private Task ShowMessageAsync(string message)
    {
        if (TopLevel.GetTopLevel(this) is Avalonia.Controls.Window owner)
        {
            return DialogService.ShowMessageAsync(owner, "Bilgi", message);
        }

        return DialogService.ShowMessageAsync("Bilgi", message);
    }

    /// <summary>
    /// Blank values are skipped entirely and kept values are trimmed. The unit and order are passed
    /// through unchanged, including null.
    /// </summary>
    private static void AddDetail(ICollection<ProductionEventDetailValue> details, string key, string value, string? unit = null, int? order = null)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        details.Add(new ProductionEventDetailValue(key, value.Trim(), unit, order));
    }

    /// <summary>
    /// Example: description " Spray " with pairs ("Parti","B1") and ("Sorumlu",null) gives "Spray |
    /// Parti: B1". If everything is blank, the result is an empty string.
    /// </summary>
    private static string BuildNotes(string? description, params (string Label, string? Value)[] pairs)
    {
        var notes = new List<string>();
        if (!string.IsNullOrWhiteSpace(description))
        {
            notes.Add(description.Trim());
        }

        foreach (var pair in pairs)
        {
            if (!string.IsNullOrWhiteSpace(pair.Value))
            {
                notes.Add($"{pair.Label}: {pair.Value.Trim()}");
            }
        }

        return string.Join(" | ", notes);
    }

    /// <summary>
    /// Returns "" both for a missing key and for a key whose stored value is null, so callers never
    /// receive null.
    /// </summary>
    private static string GetDetail(IReadOnlyDictionary<string, string?> details, string key)
        => details.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;

    /// <summary>
    /// Returns the trimmed text. Null or whitespace throws, with fieldName placed in the message.
    /// </summary>
    private static string RequireText(string? value, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"{fieldName} bos birakilamaz.");
        }

        return value.Trim();
    }

    private static string? NullIfWhiteSpace(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Null becomes "". Commas are replaced with dots so that invariant-culture parsing accepts
    /// input written like "2,5".
    /// </summary>
    private static string NormalizeNumber(string? value)
        => (value ?? string.Empty).Trim().Replace(',', '.');

    /// <summary>
    /// Never throws: blank, non-integer or negative input all return null. Compare
    /// ParseOptionalNonNegativeInt, which throws on invalid non-blank input.
    /// </summary>
    private static int? TryParseNonNegativeInt(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed >= 0
            ? parsed
            : null;
    }

    /// <summary>
    /// Blank input means no value (null). Non-blank input must be an integer of 0 or more, so "2.5"
    /// or "-1" throws.
    /// </summary>
    private static int? ParseOptionalNonNegativeInt(string? value, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (!int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed < 0)
        {
            throw new InvalidOperationException($"{fieldName} geçerli bir sayı olmalı.");
        }

        return parsed;
    }

    /// <summary>
    /// Returns null for blank or unparsable text. Negative numbers are accepted as they are.
    /// </summary>
    private static double? ParseOptionalNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return double.TryParse(NormalizeNumber(value), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Accepts a boxed double, decimal, int or long, or a numeric string. Null, any other type,
    /// unparsable text, zero and negatives all give 0. For example "12,5" gives 12.5 and "-5" gives
    /// 0.
    /// </summary>
    private static double ParseNonNegativeCost(object? value)
    {
        double parsed = value switch
        {
            null => 0,
            double d => d,
            decimal dec => Convert.ToDouble(dec, CultureInfo.InvariantCulture),
            int i => i,
            long l => l,
            string s when double.TryParse(NormalizeNumber(s), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) => d,
            _ => 0
        };

        return parsed > 0 ? parsed : 0d;
    }

    /// <summary>
    /// Blank gives null. Non-blank text must parse to 0 or more, otherwise it throws. Zero is
    /// allowed, unlike ParseRequiredPositiveNumber.
    /// </summary>
    private static double? ParseOptionalNonNegativeDouble(string? value, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (!double.TryParse(NormalizeNumber(value), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) || parsed < 0)
        {
            throw new InvalidOperationException($"{fieldName} geçerli bir sayı olmalı.");
        }

        return parsed;
    }

    /// <summary>
    /// Null or blank becomes "" after normalising, which fails to parse, so an empty field throws
    /// the same message as zero or a negative value.
    /// </summary>
    private static double ParseRequiredPositiveNumber(string? value, string fieldName)
    {
        if (!double.TryParse(NormalizeNumber(value), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
        {
            throw new InvalidOperationException($"{fieldName} sıfırdan büyük olmalı.");
        }

        return parsed;
    }

    /// <summary>
    /// Turkish culture parsing is tried first, so its day and month order wins. Invariant culture
    /// is the fallback. Any time part is dropped, and null is returned when both attempts fail.
    /// </summary>
    private static DateTime? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        return DateTime.TryParse(text, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out var trParsed)
            ? trParsed.Date
            : DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var invariantParsed)
                ? invariantParsed.Date
                : null;
    }

    /// <summary>
    /// Returns true for exactly the chemical, fertilizer and biotechnical event types. These are
    /// the types whose consumable stock pickers ApplySpecialDetails reloads.
    /// </summary>
    private static bool IsConsumableStockEventType(string? eventType)
        => eventType == ChemicalEventType || eventType == FertilizerEventType || eventType == BiotechnicalEventType;

    /// <summary>
    /// Reads the current event type picker and compares with ordinal comparison. When nothing is
    /// selected the value is null, which gives false.
    /// </summary>
    private bool IsConsumableChemicalEvent()
        => string.Equals((EventTypeBox.SelectedItem as OptionItem)?.Value, ChemicalEventType, StringComparison.Ordinal);

    /// <summary>
    /// Maps each consumable event type to its category string. Any other event type, including
    /// null, maps to null.
    /// </summary>
    private static string? GetConsumableCategoryForEventType(string? eventType)
        => eventType switch
        {
            ChemicalEventType => "Ilac",
            FertilizerEventType => "Gubre",
            BiotechnicalEventType => "Biyoteknik",
            _ => null
        };

    /// <summary>
    /// Shows the option label when one matches. Otherwise it shows the raw value, or "-" when the
    /// value is blank; an unknown "X" is shown as "X".
    /// </summary>
    private static string DisplayEventType(string? value)
        => EventTypeOptions.FirstOrDefault(x => x.Value == value)?.Label ?? (string.IsNullOrWhiteSpace(value) ? "-" : value);

    /// <summary>
    /// Falls back to the raw trap value when no option matches, so null input returns null.
    /// </summary>
    private static string? DisplayTrapType(string? trapValue)
        => TrapTypeOptions.FirstOrDefault(x => x.Value == trapValue)?.Label ?? trapValue;

    /// <summary>
    /// A blank value is never treated as an analysis type. Otherwise the result depends only on
    /// membership in AnalysisEventTypes.
    /// </summary>
    private static bool IsAnalysisEventType(string? value)
        => !string.IsNullOrWhiteSpace(value) && AnalysisEventTypes.Contains(value);
}
