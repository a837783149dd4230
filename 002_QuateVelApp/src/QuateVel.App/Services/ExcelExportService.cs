/*
 * Writes a list of rows to a new .xlsx workbook at a location the user picks in the platform save
 * dialog. ExportAsync first checks the license, then builds one worksheet: an optional summary
 * block with a comparison chart above the data, a styled header row, and one row per item whose
 * cells come from each column's selector. Cells are stored as numbers or dates when the column
 * kind asks for it and the value converts, otherwise as text. The sheet gets an autofilter and a
 * frozen header before being saved to the chosen file.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;

namespace QuateVel.App.Services;


/// <summary>
/// One output column: its header text, how to read the cell value from a row, and which typed
/// conversion to try, defaulting to text.
/// </summary>
internal sealed record ExcelExportColumn<T>(
    string Header,
    Func<T, object?> ValueSelector,
    ExcelValueKind ValueKind = ExcelValueKind.Text);
internal static class ExcelExportService
{
    /// <summary>
    /// Offered as the only file type choice in the save dialog.
    /// </summary>
    private static readonly FilePickerFileType ExcelFileType = new("Excel Çalışma Kitabı")
    {
        Patterns = new[] { "*.xlsx" },
        MimeTypes = new[] { "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" }
    };

    public static async Task<bool> ExportAsync<T>(
        Control ownerControl,
        string suggestedFileName,
        string worksheetName,
        IReadOnlyList<T> rows,
        IReadOnlyList<ExcelExportColumn<T>> columns,
        ReportAnalysisSection? analysis = null)
    {
        // A failed license check returns false before any dialog opens, the same value a cancelled
        // save returns.
        if (!await AppLicenseService.EnsureFeatureAsync(ownerControl, LicenseFeature.DisaAktarma))
        {
            return false;
        }

        if (columns.Count == 0)
        {
            throw new InvalidOperationException("Excel dışa aktarımı için en az bir sütun tanımı gerekir.");
        }

        var topLevel = TopLevel.GetTopLevel(ownerControl);
        if (topLevel?.StorageProvider is null)
        {
            throw new InvalidOperationException("Dosya kayıt penceresi açılamadı.");
        }

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Excel raporunu kaydet",
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "xlsx",
            FileTypeChoices = new[] { ExcelFileType },
            ShowOverwritePrompt = true
        });

        if (file is null)
        {
            return false;
        }


        // The workbook is built in memory only after a target file has been chosen.
        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add(SanitizeWorksheetName(worksheetName));

        var headerRow = 1;
        // Without an analysis the header sits in row 1; with one, the summary fills the rows above
        // and the header moves to row 12.
        if (analysis is not null)
        {
            headerRow = WriteAnalysisSummary(worksheet, analysis, columns.Count);
        }

        WriteHeaders(worksheet, columns, headerRow);
        WriteRows(worksheet, rows, columns, headerRow + 1);

        // With a summary and 3 rows, the header is row 12, data fills rows 13 to 15, and the
        // filter covers rows 12 to 15 across every column; with no rows the range is just the
        // header row.
        var lastRow = Math.Max(headerRow, headerRow + rows.Count);
        var dataRange = worksheet.Range(headerRow, 1, lastRow, columns.Count);
        dataRange?.SetAutoFilter();

        // Freezing through the header row keeps it, and any summary above it, in view while
        // scrolling.
        worksheet.SheetView.FreezeRows(headerRow);
        worksheet.Columns().AdjustToContents();

        // Errors from opening, writing or flushing the target are rethrown as
        // InvalidOperationException with a user-facing message and the original as inner
        // exception; IOException and UnauthorizedAccessException get their own messages, anything
        // else a generic one.
        try
        {
            await using var stream = await file.OpenWriteAsync();
            workbook.SaveAs(stream);
            await stream.FlushAsync();
            return true;
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException("Excel dosyası kaydedilemedi. Dosya açık olabilir veya seçilen konuma yazma izni olmayabilir.", ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new InvalidOperationException("Seçilen konuma Excel kaydetme izni yok.", ex);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Excel oluşturulurken beklenmeyen bir hata oluştu.", ex);
        }
    }

    private static int WriteAnalysisSummary(IXLWorksheet worksheet, ReportAnalysisSection analysis, int columnCount)
    {
        // Since summaryColumns is at least 8, Math.Min(summaryColumns, 6) below always yields 6,
        // so the chart and its fallback note sit in column 6 whatever the column count.
        var summaryColumns = Math.Max(columnCount, 8);
        worksheet.Cell(1, 1).Value = "Rapor Özeti";
        worksheet.Range(1, 1, 1, 4).Merge();
        worksheet.Cell(1, 1).Style.Font.Bold = true;
        worksheet.Cell(1, 1).Style.Font.FontSize = 15;
        worksheet.Cell(1, 1).Style.Font.FontColor = XLColor.FromHtml("#163B2D");

        WriteSummaryLabel(worksheet, 3, 1, analysis.TotalLabel);
        WriteSummaryValue(worksheet, 3, 2, analysis.FormattedTotal);
        WriteSummaryLabel(worksheet, 4, 1, "Toplam İşlem Sayısı");
        WriteSummaryValue(worksheet, 4, 2, analysis.FormattedCount);
        WriteSummaryLabel(worksheet, 5, 1, "Önceki Dönem");
        WriteSummaryValue(worksheet, 5, 2, analysis.PreviousPeriodLabel + ": " + analysis.FormattedPreviousTotal);
        WriteSummaryLabel(worksheet, 6, 1, "Yüzde Değişim");
        WriteSummaryValue(worksheet, 6, 2, analysis.FormattedChange);
        WriteSummaryLabel(worksheet, 7, 1, analysis.AverageLabel);
        WriteSummaryValue(worksheet, 7, 2, analysis.FormattedAverage);
        WriteSummaryLabel(worksheet, 8, 1, analysis.TopGroupLabel);
        WriteSummaryValue(worksheet, 8, 2, analysis.TopGroupText);
        WriteSummaryLabel(worksheet, 9, 1, analysis.LargestItemLabel);
        WriteSummaryValue(worksheet, 9, 2, analysis.LargestItemText);

        // A null image skips the chart with no note; only a failure while inserting the picture
        // writes the italic note in row 11.
        var chartImage = QuateVel.App.ReportChartRenderer.CreateComparisonBarChart(analysis);
        if (chartImage is not null)
        {
            try
            {
                using var stream = new MemoryStream(chartImage);
                worksheet.AddPicture(stream)
                    .MoveTo(worksheet.Cell(2, Math.Min(summaryColumns, 6)))
                    .WithPlacement(XLPicturePlacement.FreeFloating)
                    .WithSize(430, 170);
            }
            catch (Exception)
            {
                var note = worksheet.Cell(11, Math.Min(summaryColumns, 6));
                note.Value = "Dönem karşılaştırması grafiği eklenemedi.";
                note.Style.Font.FontColor = XLColor.FromHtml("#7A877F");
                note.Style.Font.Italic = true;
            }
        }

        // Fixed at 12 so the header follows the summary rows and chart area regardless of what was
        // written.
        return 12;
    }

    private static void WriteSummaryLabel(IXLWorksheet worksheet, int row, int column, string text)
    {
        var cell = worksheet.Cell(row, column);
        cell.Value = text;
        cell.Style.Font.Bold = true;
        cell.Style.Font.FontColor = XLColor.FromHtml("#5F6B63");
    }

    private static void WriteSummaryValue(IXLWorksheet worksheet, int row, int column, string text)
    {
        var cell = worksheet.Cell(row, column);
        cell.Value = text;
        cell.Style.Font.FontColor = XLColor.FromHtml("#1B1F1C");
    }


    private static void WriteHeaders<T>(IXLWorksheet worksheet, IReadOnlyList<ExcelExportColumn<T>> columns, int headerRow)
    {
        for (var column = 0; column < columns.Count; column++)
        {
            var cell = worksheet.Cell(headerRow, column + 1);
            cell.Value = columns[column].Header;
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#EAF3EC");
            cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.BottomBorderColor = XLColor.FromHtml("#DCE5DE");
        }
    }

    private static void WriteRows<T>(
        IXLWorksheet worksheet,
        IReadOnlyList<T> rows,
        IReadOnlyList<ExcelExportColumn<T>> columns,
        int startRow)
    {
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];

            for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                var column = columns[columnIndex];
                var value = column.ValueSelector(row);
                var cell = worksheet.Cell(rowIndex + startRow, columnIndex + 1);

                ApplyCellValue(cell, value, column.ValueKind);
            }
        }
    }

    /// <summary>
    /// Null becomes an empty cell. A typed kind applies only when its conversion succeeds; a failed
    /// conversion and the Text kind both fall through to storing value.ToString() as text.
    /// </summary>
    private static void ApplyCellValue(IXLCell cell, object? value, ExcelValueKind valueKind)
    {
        if (value is null)
        {
            cell.Value = string.Empty;
            return;
        }

        switch (valueKind)
        {
            case ExcelValueKind.Number when TryConvertToDouble(value, out var number):
                cell.Value = number;
                // Number and Currency columns share the same grouped two-decimal format.
                cell.Style.NumberFormat.Format = "#,##0.00";
                return;
            case ExcelValueKind.Currency when TryConvertToDouble(value, out var currency):
                cell.Value = currency;
                cell.Style.NumberFormat.Format = "#,##0.00";
                return;
            case ExcelValueKind.Date when TryConvertToDateTime(value, out var date):
                cell.Value = date;
                cell.Style.DateFormat.Format = "dd.MM.yyyy";
                return;
            case ExcelValueKind.DateTime when TryConvertToDateTime(value, out var dateTime):
                // DateTime values are stored as given, without the local-time conversion
                // DisplayFormatter applies.
                cell.Value = dateTime;
                cell.Style.DateFormat.Format = "dd.MM.yyyy HH:mm";
                return;
        }

        cell.Value = value.ToString() ?? string.Empty;
    }

    private static bool TryConvertToDouble(object value, out double number)
    {
        switch (value)
        {
            case double doubleValue:
                number = doubleValue;
                return true;
            case float floatValue:
                number = floatValue;
                return true;
            case decimal decimalValue:
                // Converting decimal to double can lose digits beyond double precision.
                number = (double)decimalValue;
                return true;
            case int intValue:
                number = intValue;
                return true;
            case long longValue:
                number = longValue;
                return true;
        }

        // Other types go through their ToString: invariant rules without thousands grouping first,
        // so "12.5" is 12.5, then Turkish rules, so "1.234,5" becomes 1234.5.
        return double.TryParse(value.ToString(), NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number)
            || double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.GetCultureInfo("tr-TR"), out number);
    }

    private static bool TryConvertToDateTime(object value, out DateTime dateTime)
    {
        switch (value)
        {
            case DateTime dateTimeValue:
                // ReturnDateTime only copies the value into the out parameter and reports success.
                return ReturnDateTime(dateTimeValue, out dateTime);
            default:
                // Any non-DateTime value, a DateTimeOffset included, is parsed from its ToString
                // text, Turkish rules first and invariant rules second.
                return DateTime.TryParse(value.ToString(), CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out dateTime)
                    || DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime);
        }
    }

    private static bool ReturnDateTime(DateTime value, out DateTime dateTime)
    {
        dateTime = value;
        return true;
    }

    private static string SanitizeWorksheetName(string worksheetName)
    {
        var invalidChars = new[] { '\\', '/', '?', '*', '[', ']', ':' };
        // Each of the seven characters Excel forbids in sheet names becomes a hyphen, so
        // "Gelir/Gider" becomes "Gelir-Gider"; a name left blank after trimming falls back to the
        // fixed default.
        var sanitized = invalidChars.Aggregate(worksheetName, (current, ch) => current.Replace(ch, '-')).Trim();

        if (string.IsNullOrWhiteSpace(sanitized))
        {
            sanitized = "Rapor";
        }

        // Excel limits sheet names to 31 characters, so longer names keep only their first 31.
        return sanitized.Length <= 31 ? sanitized : sanitized[..31];
    }
}
