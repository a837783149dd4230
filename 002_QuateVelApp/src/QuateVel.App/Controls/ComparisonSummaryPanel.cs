/*
 * Displays a comparison of a current period against the previous one, filling the panel's text
 * blocks from a StatisticalComparisonResult or resetting them to zero placeholders. Changing the
 * selection in PeriodBox raises PeriodChanged with the period that the selected index maps to. All
 * numbers are formatted with Turkish culture, and an optional unit suffix is appended.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using QuateVel.Core.Reporting;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;

namespace QuateVel.App.Controls
{
    public partial class ComparisonSummaryPanel : UserControl
    {
        public event EventHandler<ComparisonPeriodType>? PeriodChanged;

        public ComparisonSummaryPanel()
        {
            InitializeComponent();
            // Starts the picker on the first entry, which maps to today versus yesterday.
            PeriodBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Index 2 and any unlisted index, including -1 when nothing is selected, fall through to
        /// month versus previous month.
        /// </summary>
        public ComparisonPeriodType SelectedPeriod => PeriodBox.SelectedIndex switch
        {
            0 => ComparisonPeriodType.TodayVsYesterday,
            1 => ComparisonPeriodType.ThisWeekVsPreviousWeek,
            3 => ComparisonPeriodType.ThisYearVsPreviousYear,
            _ => ComparisonPeriodType.ThisMonthVsPreviousMonth
        };

        public void SetComparison(
            StatisticalComparisonResult result,
            string totalTitle,
            string averageTitle,
            string topGroupTitle,
            string maxTitle,
            string minTitle,
            string? valueSuffix = null)
        {
            TotalTitleText.Text = totalTitle;
            AverageTitleText.Text = averageTitle;
            // Shows the two period labels joined by "vs".
            PeriodText.Text = $"{result.DonemEtiketi} vs {result.OncekiDonemEtiketi}";

            TotalValueText.Text = FormatValue(result.ToplamMiktar.Toplam, valueSuffix);
            TotalDetailText.Text = BuildDetail(result.ToplamMiktar, valueSuffix);

            CountValueText.Text = FormatNumber(result.ToplamIslemSayisi.Toplam);
            // No suffix is passed here because the metric is a count, not a value.
            CountDetailText.Text = BuildDetail(result.ToplamIslemSayisi);

            AverageValueText.Text = FormatValue(result.OrtalamaDeger.Toplam, valueSuffix);
            AverageDetailText.Text = BuildDetail(result.OrtalamaDeger, valueSuffix);

            // The top group shows its total value when the summary is value based, and its
            // transaction count otherwise; a missing group shows "-".
            TopGroupText.Text = result.EnCokIslemYapilanTedarikci == null
                ? $"{topGroupTitle}: -"
                : result.GrupOzetiDegerBazli
                    ? $"{topGroupTitle}: {result.EnCokIslemYapilanTedarikci.Etiket} ({FormatValue(result.EnCokIslemYapilanTedarikci.ToplamDeger, valueSuffix)})"
                    : $"{topGroupTitle}: {result.EnCokIslemYapilanTedarikci.Etiket} ({result.EnCokIslemYapilanTedarikci.IslemSayisi})";

            MaxText.Text = result.EnBuyukIslem == null
                ? $"{maxTitle}: -"
                : $"{maxTitle}: {result.EnBuyukIslem.Etiket} ({FormatValue(result.EnBuyukIslem.Deger, valueSuffix)})";

            MinText.Text = result.EnDusukIslem == null
                ? $"{minTitle}: -"
                : $"{minTitle}: {result.EnDusukIslem.Etiket} ({FormatValue(result.EnDusukIslem.Deger, valueSuffix)})";

            // Clears any message left by SetEmpty so it does not stay visible next to real data.
            EmptyStateText.Text = string.Empty;
        }

        public void SetEmpty(string message)
        {
            // Uses fixed Turkish labels and ignores the titles passed to earlier SetComparison
            // calls.
            PeriodText.Text = "Karşılaştırma bilgisi yok";
            TotalTitleText.Text = "Toplam";
            AverageTitleText.Text = "Ortalama";
            TotalValueText.Text = "0";
            CountValueText.Text = "0";
            AverageValueText.Text = "0";
            TotalDetailText.Text = "Önceki: 0 | Fark: 0 | %0";
            CountDetailText.Text = "Önceki: 0 | Fark: 0 | %0";
            AverageDetailText.Text = "Önceki: 0 | Fark: 0 | %0";
            TopGroupText.Text = "En çok işlem yapılan: -";
            MaxText.Text = "En büyük: -";
            MinText.Text = "En düşük: -";
            EmptyStateText.Text = message;
        }

        private void PeriodBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Fires on each selection change; with no subscribers, nothing happens.
            PeriodChanged?.Invoke(this, SelectedPeriod);
        }

        private static string BuildDetail(ComparisonMetric metric, string? valueSuffix = null)
        {
            // Previous total 1200, difference 300 and change 25 give "Önceki: 1.200 | Fark: 300 |
            // %25". The percentage never carries the suffix.
            return $"Önceki: {FormatValue(metric.OncekiToplam, valueSuffix)} | Fark: {FormatValue(metric.Fark, valueSuffix)} | %{FormatNumber(metric.YuzdeDegisim)}";
        }

        private static string FormatNumber(double value)
        {
            // Groups thousands and keeps up to two decimals, so in tr-TR 1234.5 becomes "1.234,5"
            // and 2.0 becomes "2".
            return value.ToString("#,##0.##", CultureInfo.GetCultureInfo("tr-TR"));
        }

        private static string FormatValue(double value, string? suffix)
        {
            var number = FormatNumber(value);
            // A null, empty or whitespace suffix returns the bare number.
            return string.IsNullOrWhiteSpace(suffix) ? number : $"{number} {suffix}";
        }
    }
}
