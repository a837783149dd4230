/*
 * Turns the event-type-specific part of the production event form into a SpecialEventData: an
 * ordered list of detail rows plus optional drafts for a plant health record, a biological agent
 * usage and a consumable stock movement. BuildSpecialData switches on eventType, reads only that
 * type's controls, validates them, and then appends the rows built from them. The checks written
 * here throw InvalidOperationException, so the caller gets either a full result or an exception
 * and never a partly filled one. Numbers are written with the invariant culture and dates as
 * dd.MM.yyyy with tr-TR formatting. After the switch, consumable-stock event types also get stock
 * movement rows, whichever case ran.
 */
using System.Globalization;
using Avalonia.Controls;
using QuateVel.Data;

namespace QuateVel.App.Modules;

public partial class ProductionEventsModuleView : UserControl
{
    /// <summary>
    /// The amount and unit parameters are the general form values and are passed into the health
    /// drafts. The type-specific quantities come from each case's own boxes instead. batch and
    /// responsible reach only the consumable stock draft.
    /// </summary>
    private SpecialEventData BuildSpecialData(
        string eventType,
        BatchOption batch,
        long? areaId,
        DateTime eventDate,
        double? amount,
        string unit,
        string? responsible,
        string? description)
    {
        // Rows keep the order in which AddDetail is called, so the order of calls in each case
        // sets the stored and displayed order.
        List<ProductionEventDetailValue> details = [];
        // These three drafts stay null unless a case assigns them. A null draft tells the caller
        // to skip that follow-up write.
        PlantHealthSyncDraft? plantHealthSync = null;
        BiologicalUsageDraft? biologicalUsage = null;
        ConsumableStockMovementDraft? consumableStockMovement = null;

        // Each case first parses and validates all of its inputs and only then adds rows. A
        // failure therefore throws before any row is built, and the local list is thrown away
        // along with it.
        switch (eventType)
        {
            // Harvest requires an amount and a unit. The waste amount may be empty but cannot be
            // negative.
            case HarvestEventType:
            {
                var harvestAmount = ParseRequiredPositiveNumber(HarvestAmountBox.Text, "Hasat miktari");
                var harvestUnitValue = RequireText(HarvestUnitBox.Text, "Hasat birimi");
                var qualityValue = NullIfWhiteSpace(HarvestQualityBox.Text);
                var wasteAmount = ParseOptionalNonNegativeDouble(HarvestWasteBox.Text, "Fire miktari");
                // IsChecked is a nullable bool, so comparing with true turns an unchecked or
                // indeterminate box into false.
                var transferValue = HarvestTransferToDepotBox.IsChecked == true;
                var depotValue = NullIfWhiteSpace(HarvestDepotBox.Text);
                var notesValue = NullIfWhiteSpace(HarvestNotesBox.Text);

                // The harvest amount and the waste amount are both tagged with the harvest unit,
                // so both figures are read in the same unit.
                AddDetail(details, "HasatMiktari", harvestAmount.ToString(CultureInfo.InvariantCulture), harvestUnitValue);
                AddDetail(details, "HasatBirimi", harvestUnitValue);
                AddDetail(details, "KaliteSinifi", qualityValue);
                AddDetail(details, "FireMiktari", wasteAmount?.ToString(CultureInfo.InvariantCulture), harvestUnitValue);
                // The flag is stored as one of two fixed text values rather than a bool, because
                // every detail value is a string.
                AddDetail(details, "DepoyaAktarilsin", transferValue ? "Evet" : "Hayir");
                AddDetail(details, "Depo", depotValue);
                AddDetail(details, "HasatNotu", notesValue);
                break;
            }

            case PackagingEventType:
            {
                // The package count is optional and whole-numbered. The total amount and its unit
                // are required.
                var packagingTypeValue = RequireText(PackagingTypeBox.Text, "Paket tipi");
                var packageCountValue = ParseOptionalNonNegativeInt(PackagingCountBox.Text, "Paket adedi");
                var totalAmountValue = ParseRequiredPositiveNumber(PackagingTotalAmountBox.Text, "Toplam miktar");
                var packagingUnitValue = RequireText(PackagingUnitBox.Text, "Birim");
                var readyForShipmentValue = PackagingReadyForShipmentBox.IsChecked == true;
                var notesValue = NullIfWhiteSpace(PackagingNotesBox.Text);

                AddDetail(details, "PaketTipi", packagingTypeValue);
                AddDetail(details, "PaketAdedi", packageCountValue?.ToString(CultureInfo.InvariantCulture));
                AddDetail(details, "ToplamMiktar", totalAmountValue.ToString(CultureInfo.InvariantCulture), packagingUnitValue);
                AddDetail(details, "PaketBirimi", packagingUnitValue);
                AddDetail(details, "SevkiyataHazir", readyForShipmentValue ? "Evet" : "Hayir");
                AddDetail(details, "PaketlemeNotu", notesValue);
                break;
            }

            // Quarantine needs a reason and a duration, and it always produces a plant health
            // draft.
            case QuarantineEventType:
            {
                var reasonValue = RequireText(QuarantineReasonBox.Text, "Karantina sebebi");
                // ParseOptionalNonNegativeInt yields null for an empty box, so this pattern makes
                // an optional parser mandatory here. Zero passes the check.
                if (ParseOptionalNonNegativeInt(QuarantineDurationBox.Text, "Karantina süresi") is not { } durationValue)
                    throw new InvalidOperationException("Karantina süresi girin.");

                // The safe harvest date is the event date plus the duration in calendar days.
                // AddDays handles month and year rollover, and a duration of 0 gives the event
                // date itself.
                var safeHarvestDate = eventDate.AddDays(durationValue).ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR"));

                AddDetail(details, "KarantinaSebebi", reasonValue);
                AddDetail(details, "KarantinaSuresiGun", durationValue.ToString(CultureInfo.InvariantCulture));
                AddDetail(details, "GuvenliHasatTarihi", safeHarvestDate);

                // The general form's amount and unit go into the draft without being checked here,
                // so either may be null.
                plantHealthSync = new PlantHealthSyncDraft(
                    PestOrDiseaseName: reasonValue,
                    UsedProductName: "Karantina Uygulamasi",
                    ActiveIngredient: null,
                    Dose: null,
                    UsedAmount: amount,
                    Unit: unit,
                    QuarantineDays: durationValue,
                    SafeHarvestDate: safeHarvestDate,
                    Notes: BuildNotes(
                        description,
                        ("Uygulama Türü", QuarantineEventType),
                        ("Karantina Sebebi", reasonValue),
                        ("Karantina Süresi", durationValue.ToString(CultureInfo.InvariantCulture)),
                        ("Güvenli Hasat Tarihi", safeHarvestDate)),
                    OverrideDate: null);
                break;
            }

            // All EC/pH inputs are optional. Numeric fields are only checked to be non-negative,
            // with no upper range such as a pH ceiling.
            case EcPhMeasurementEventType:
            {
                var pointValue = NullIfWhiteSpace(EcPhMeasurementPointBox.Text);
                var ecValue = ParseOptionalNonNegativeDouble(EcPhValueBox.Text, "EC");
                var phValue = ParseOptionalNonNegativeDouble(PhValueBox.Text, "pH");
                var waterTemperatureValue = ParseOptionalNonNegativeDouble(WaterTemperatureBox.Text, "Su sıcaklığı");
                var areaValue = NullIfWhiteSpace(EcPhAreaBox.Text);
                var notesValue = NullIfWhiteSpace(EcPhNotesBox.Text);

                AddDetail(details, "OlcumNoktasi", pointValue);
                AddDetail(details, "EcDegeri", ecValue?.ToString(CultureInfo.InvariantCulture));
                AddDetail(details, "PhDegeri", phValue?.ToString(CultureInfo.InvariantCulture));
                AddDetail(details, "SuSicakligi", waterTemperatureValue?.ToString(CultureInfo.InvariantCulture));
                AddDetail(details, "TankAlan", areaValue);
                AddDetail(details, "EcPhNotu", notesValue);
                break;
            }

            // Only the tank is required. A fertilizer stock item may be left unselected, in which
            // case its id, name and unit rows get null values.
            case NutrientSolutionPreparationEventType:
            {
                var tankValue = RequireText(NutrientTankBox.Text, "Tank");
                var preparedAmountValue = ParseOptionalNonNegativeDouble(NutrientPreparedAmountBox.Text, "Hazırlanan miktar");
                var preparedUnitValue = NullIfWhiteSpace(NutrientPreparedUnitBox.Text);
                var targetEcValue = ParseOptionalNonNegativeDouble(NutrientTargetEcBox.Text, "Hedef EC");
                var targetPhValue = ParseOptionalNonNegativeDouble(NutrientTargetPhBox.Text, "Hedef pH");
                // The as cast yields null when nothing is selected or when the selected item is
                // not a StockItemOption.
                var selectedFertilizerStockItem = NutrientStockItemBox.SelectedItem as StockItemOption;
                var usedFertilizerAmountValue = ParseOptionalNonNegativeDouble(NutrientUsedAmountBox.Text, "Kullanılan miktar");
                var notesValue = NullIfWhiteSpace(NutrientNotesBox.Text);

                AddDetail(details, "BesinTanki", tankValue);
                AddDetail(details, "HazirlananMiktar", preparedAmountValue?.ToString(CultureInfo.InvariantCulture), preparedUnitValue);
                AddDetail(details, "HazirlananBirim", preparedUnitValue);
                AddDetail(details, "HedefEc", targetEcValue?.ToString(CultureInfo.InvariantCulture));
                AddDetail(details, "HedefPh", targetPhValue?.ToString(CultureInfo.InvariantCulture));
                AddDetail(details, "KullanilanGubreStokUrunuId", selectedFertilizerStockItem?.Id.ToString(CultureInfo.InvariantCulture));
                AddDetail(details, "KullanilanGubreStokUrunuAdi", selectedFertilizerStockItem?.DisplayName);
                // The used fertilizer amount takes its unit from the selected stock item, not from
                // the prepared-solution unit box. With no item selected, the amount row carries no
                // unit.
                AddDetail(details, "KullanilanGubreMiktari", usedFertilizerAmountValue?.ToString(CultureInfo.InvariantCulture), selectedFertilizerStockItem?.Unit);
                AddDetail(details, "BesinCozeltisiNotu", notesValue);
                break;
            }

            // Fertilizer, tank filling, tank cleaning and substrate change read no extra controls.
            // Each stores only a notes row built from the description plus a fixed type label.
            case FertilizerEventType:
                AddDetail(details, "GubrelemeNotu", BuildNotes(description, ("Uygulama Türü", "Gübreleme")));
                break;

            case TankFillingEventType:
                // Tank filling, tank cleaning and substrate change all write the same key. Only
                // one case runs per call, so there is no collision within one result.
                AddDetail(details, "TopraksizGenelNot", BuildNotes(description, ("Uygulama Türü", "Tank Dolumu")));
                break;

            case DrainageMeasurementEventType:
            {
                var drainageAreaValue = NullIfWhiteSpace(DrainageAreaBox.Text);
                var inputAmountValue = ParseOptionalNonNegativeDouble(DrainageInputAmountBox.Text, "Verilen su miktarı");
                var outputAmountValue = ParseOptionalNonNegativeDouble(DrainageOutputAmountBox.Text, "Drenaj miktarı");
                var percentValue = ParseOptionalNonNegativeDouble(DrainagePercentBox.Text, "Drenaj yüzdesi");
                var ecValue = ParseOptionalNonNegativeDouble(DrainageEcBox.Text, "Drenaj EC");
                var phValue = ParseOptionalNonNegativeDouble(DrainagePhBox.Text, "Drenaj pH");
                var notesValue = NullIfWhiteSpace(DrainageNotesBox.Text);

                AddDetail(details, "DrenajAlani", drainageAreaValue);
                AddDetail(details, "VerilenSuMiktari", inputAmountValue?.ToString(CultureInfo.InvariantCulture));
                AddDetail(details, "DrenajMiktari", outputAmountValue?.ToString(CultureInfo.InvariantCulture));
                // The percentage is stored as entered and is not derived from the input and output
                // amounts. A percent value above 100 is not rejected.
                AddDetail(details, "DrenajYuzdesi", percentValue?.ToString(CultureInfo.InvariantCulture), "%");
                AddDetail(details, "DrenajEc", ecValue?.ToString(CultureInfo.InvariantCulture));
                AddDetail(details, "DrenajPh", phValue?.ToString(CultureInfo.InvariantCulture));
                AddDetail(details, "DrenajNotu", notesValue);
                break;
            }

            case TankCleaningEventType:
                AddDetail(details, "TopraksizGenelNot", BuildNotes(description, ("Uygulama Türü", "Tank Temizliği")));
                break;

            case SubstrateChangeEventType:
                AddDetail(details, "TopraksizGenelNot", BuildNotes(description, ("Uygulama Türü", "Substrat Değişimi")));
                break;

            // Grafting requires the rootstock and scion texts. The graft date is free text and is
            // not parsed.
            case GraftingEventType:
            {
                var rootstockValue = RequireText(GraftingRootstockBox.Text, "Anaç bitki");
                var scionValue = RequireText(GraftingScionBox.Text, "Kalem / Çeşit");
                var methodValue = NullIfWhiteSpace(GraftingMethodBox.Text);
                // An empty graft date box falls back to the event date in the same dd.MM.yyyy
                // form. A typed value is stored as typed, whatever its format.
                var graftDateValue = NullIfWhiteSpace(GraftingDateBox.Text) ?? eventDate.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR"));
                var successRateValue = ParseOptionalNonNegativeDouble(GraftingSuccessRateBox.Text, "Başarı oranı");
                var wasteAmount = ParseOptionalNonNegativeDouble(GraftingWasteBox.Text, "Fire miktari");
                var notesValue = NullIfWhiteSpace(GraftingNotesBox.Text);

                AddDetail(details, "AnacBitki", rootstockValue);
                AddDetail(details, "KalemCesit", scionValue);
                AddDetail(details, "AsilamaYontemi", methodValue);
                AddDetail(details, "AsilamaTarihi", graftDateValue);
                AddDetail(details, "BasariOrani", successRateValue?.ToString(CultureInfo.InvariantCulture), "%");
                // This shares the waste key with harvest, but unlike harvest it is stored without
                // a unit.
                AddDetail(details, "FireMiktari", wasteAmount?.ToString(CultureInfo.InvariantCulture));
                AddDetail(details, "AsilamaNotu", notesValue);
                break;
            }

            // Chemical control requires only the product name. The quarantine period is optional
            // here, unlike the quarantine event.
            case ChemicalEventType:
            {
                var productValue = RequireText(ChemicalProductBox.Text, "Bitki Koruma Ürünü");
                var activeIngredientValue = NullIfWhiteSpace(ChemicalActiveIngredientBox.Text);
                var targetValue = NullIfWhiteSpace(ChemicalTargetBox.Text);
                var doseValue = NullIfWhiteSpace(ChemicalDoseBox.Text);
                var quarantineDays = ParseOptionalNonNegativeInt(ChemicalQuarantineDaysBox.Text, "Karantina süresi");
                // With no quarantine days both the days row and the safe harvest date stay null.
                // With 7 days, the safe date is the event date plus 7 calendar days.
                var safeHarvestDate = quarantineDays.HasValue
                    ? eventDate.AddDays(quarantineDays.Value).ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR"))
                    : null;

                AddDetail(details, "BitkiKorumaUrunu", productValue);
                AddDetail(details, "EtkenMadde", activeIngredientValue);
                AddDetail(details, "ZararliHastalik", targetValue);
                AddDetail(details, "Doz", doseValue);
                AddDetail(details, "KarantinaSuresiGun", quarantineDays?.ToString(CultureInfo.InvariantCulture));

                plantHealthSync = new PlantHealthSyncDraft(
                    PestOrDiseaseName: targetValue,
                    UsedProductName: productValue,
                    ActiveIngredient: activeIngredientValue,
                    Dose: doseValue,
                    UsedAmount: amount,
                    Unit: unit,
                    QuarantineDays: quarantineDays,
                    SafeHarvestDate: safeHarvestDate,
                    Notes: BuildNotes(
                        description,
                        ("Uygulama Türü", "Kimyasal Mücadele"),
                        ("Bitki Koruma Ürünü", productValue),
                        ("Etken Madde", activeIngredientValue),
                        ("Zararlı / Hastalık", targetValue),
                        ("Doz", doseValue)),
                    OverrideDate: null);
                break;
            }

            // Biological control is the only case that fills two drafts. The same notes text is
            // shared by the health draft and the usage draft so both records agree.
            case BiologicalEventType:
            {
                // The ?? throw fires when nothing is selected or the selection is not the expected
                // lookup row type, so the code below can use Id and DisplayName without null
                // checks.
                var selectedBiologicalProduct = BiologicalProductBox.SelectedItem as BiologicalAgentProductLookupRow
                    ?? throw new InvalidOperationException("Kullanılan biyolojik ajan seçin.");
                var selectedBiologicalLot = BiologicalLotBox.SelectedItem as BiologicalAgentLotLookupRow
                    ?? throw new InvalidOperationException("Biyolojik ajan partisi / lot seçin.");
                var controlPeriodValue = NullIfWhiteSpace(BiologicalControlPeriodBox.Text);
                var targetValue = NullIfWhiteSpace(BiologicalTargetBox.Text);

                // A missing amount becomes 0 and is then rejected by the next check. Null, zero
                // and negative amounts all fail with the same message.
                var usedAmount = amount ?? 0d;
                if (usedAmount <= 0d)
                    throw new InvalidOperationException("Biyolojik mücadele için kullanılan miktar girin.");
                if (string.IsNullOrWhiteSpace(unit))
                    throw new InvalidOperationException("Biyolojik mücadele için birim girin.");

                // Both the ids and the display names are stored, so the rows still describe the
                // product and lot even without a later lookup.
                AddDetail(details, "BiyolojikAjanUrunId", selectedBiologicalProduct.Id.ToString(CultureInfo.InvariantCulture));
                AddDetail(details, "BiyolojikAjanUrunAdi", selectedBiologicalProduct.DisplayName);
                AddDetail(details, "BiyolojikAjanPartiId", selectedBiologicalLot.Id.ToString(CultureInfo.InvariantCulture));
                AddDetail(details, "BiyolojikAjanPartiNo", selectedBiologicalLot.DisplayName);
                AddDetail(details, "HedefZararli", targetValue);
                AddDetail(details, "KontrolPeriyodu", controlPeriodValue);

                var biologicalNotes = BuildNotes(
                    description,
                    ("Uygulama Türü", "Biyolojik Mücadele"),
                    ("Biyolojik Ajan", selectedBiologicalProduct.DisplayName),
                    ("Lot", selectedBiologicalLot.DisplayName),
                    ("Kontrol Periyodu", controlPeriodValue),
                    ("Hedef Zararlı", targetValue));

                plantHealthSync = new PlantHealthSyncDraft(
                    PestOrDiseaseName: targetValue,
                    UsedProductName: selectedBiologicalProduct.DisplayName,
                    ActiveIngredient: "Biyolojik Mücadele",
                    Dose: controlPeriodValue,
                    UsedAmount: usedAmount,
                    Unit: unit,
                    QuarantineDays: null,
                    SafeHarvestDate: null,
                    Notes: biologicalNotes,
                    OverrideDate: null);

                // The application date is stored as a tr-TR dd.MM.yyyy string rather than as a
                // DateTime, matching the date strings used elsewhere in this method.
                biologicalUsage = new BiologicalUsageDraft(
                    ProductId: selectedBiologicalProduct.Id,
                    LotId: selectedBiologicalLot.Id,
                    TargetPest: targetValue,
                    UsedAmount: usedAmount,
                    Unit: unit,
                    ApplicationDate: eventDate.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR")),
                    ControlPeriod: controlPeriodValue,
                    Notes: biologicalNotes);
                break;
            }

            // The trap type must come from a selected OptionItem with a non-blank Value. Typed
            // text is not accepted.
            case BiotechnicalEventType:
            {
                var trapTypeValue = (BiotechnicalTrapTypeBox.SelectedItem as OptionItem)?.Value;
                if (string.IsNullOrWhiteSpace(trapTypeValue))
                    throw new InvalidOperationException("Tuzak türü seçin.");

                var pheromoneTypeValue = NullIfWhiteSpace(BiotechnicalPheromoneBox.Text);
                var setupDateValue = NullIfWhiteSpace(BiotechnicalSetupDateBox.Text);
                var controlPeriodValue = NullIfWhiteSpace(BiotechnicalControlPeriodBox.Text);
                var targetValue = NullIfWhiteSpace(BiotechnicalTargetBox.Text);
                // The setup date is stored as typed in the detail row. Its parsed form only
                // chooses the override date, and the code falls back to the event date when
                // parsing yields null.
                var parsedSetupDate = ParseDate(setupDateValue);
                var setupOrEventDate = parsedSetupDate ?? eventDate;
                // The stored row keeps the raw option value, while the health draft and the notes
                // use the display form from DisplayTrapType.
                var trapTypeDisplay = DisplayTrapType(trapTypeValue);

                AddDetail(details, "TuzakTuru", trapTypeValue);
                AddDetail(details, "FeromonTuru", pheromoneTypeValue);
                AddDetail(details, "KurulumTarihi", setupDateValue);
                AddDetail(details, "KontrolPeriyodu", controlPeriodValue);
                AddDetail(details, "HedefZararli", targetValue);

                // This is the only draft given an OverrideDate. The plant health record is dated
                // at trap setup rather than at the event when a setup date parses.
                plantHealthSync = new PlantHealthSyncDraft(
                    PestOrDiseaseName: targetValue,
                    UsedProductName: trapTypeDisplay,
                    ActiveIngredient: pheromoneTypeValue,
                    Dose: controlPeriodValue,
                    UsedAmount: amount,
                    Unit: unit,
                    QuarantineDays: null,
                    SafeHarvestDate: null,
                    Notes: BuildNotes(
                        description,
                        ("Uygulama Türü", "Biyoteknik Mücadele"),
                        ("Tuzak Türü", trapTypeDisplay),
                        ("Feromon Türü", pheromoneTypeValue),
                        ("Kurulum Tarihi", setupDateValue),
                        ("Kontrol Periyodu", controlPeriodValue),
                        ("Hedef Zararlı", targetValue)),
                    OverrideDate: setupOrEventDate);
                break;
            }

            // Event types not listed above add rows only when IsAnalysisEventType accepts them.
            // Any other type returns an empty detail list, unless the stock block below adds rows.
            default:
                if (IsAnalysisEventType(eventType))
                {
                    var sampleTypeValue = NullIfWhiteSpace(AnalysisSampleTypeBox.Text);
                    var sampleAreaValue = NullIfWhiteSpace(AnalysisSampleAreaBox.Text);
                    // When the analysis type box is blank, the display name of the event type is
                    // stored instead, so this row is never left empty by a blank box.
                    var analysisTypeValue = NullIfWhiteSpace(AnalysisTypeBox.Text) ?? DisplayEventType(eventType);
                    var laboratoryValue = NullIfWhiteSpace(AnalysisLabBox.Text);
                    var resultValue = NullIfWhiteSpace(AnalysisResultBox.Text);
                    var analysisNotesValue = NullIfWhiteSpace(AnalysisNotesBox.Text);

                    AddDetail(details, "NumuneTuru", sampleTypeValue);
                    AddDetail(details, "NumuneAlinanAlan", sampleAreaValue);
                    AddDetail(details, "AnalizTuru", analysisTypeValue);
                    AddDetail(details, "Laboratuvar", laboratoryValue);
                    AddDetail(details, "Sonuc", resultValue);
                    AddDetail(details, "AnalizNotu", analysisNotesValue);
                }
                break;
        }

        // This runs after the switch and does not depend on which case ran, so a stock event type
        // can carry both its case rows and the stock rows.
        if (IsConsumableStockEventType(eventType))
        {
            // The stock draft is built here, and its id, lot, depot and amount fields are written
            // without null handling.
            consumableStockMovement = BuildConsumableStockMovementDraft(eventType, batch, responsible, description);
            AddDetail(details, "StokUrunId", consumableStockMovement.StockItemId.ToString(CultureInfo.InvariantCulture));
            AddDetail(details, "StokUrunAdi", consumableStockMovement.StockItemName);
            AddDetail(details, "StokLotId", consumableStockMovement.StockLotId.ToString(CultureInfo.InvariantCulture));
            AddDetail(details, "StokLotNo", consumableStockMovement.StockLotDisplayName);
            AddDetail(details, "StokDepoId", consumableStockMovement.DepotId.ToString(CultureInfo.InvariantCulture));
            // The consumed amount is tagged with the draft's unit, and that unit is also stored as
            // its own row, as the harvest and packaging cases do with their units.
            AddDetail(details, "StokKullanilanMiktar", consumableStockMovement.Amount.ToString(CultureInfo.InvariantCulture), consumableStockMovement.Unit);
            AddDetail(details, "StokBirim", consumableStockMovement.Unit);
        }

        // At most one plant health draft is set per call. A biological usage draft is set only for
        // the biological type, and a stock draft only for consumable-stock types.
        return new SpecialEventData(details, plantHealthSync, biologicalUsage, consumableStockMovement);
    }
}
