/*
 * Builds landscape A4 PDF reports with QuestPDF from either the fixed area list or any row type
 * described by export column definitions, then saves them through an Avalonia save dialog or
 * writes a temp file and opens it with the shell for printing. Each public entry point first
 * passes a license feature check, builds a Document, and hands it to SaveDocumentAsync or
 * PrintDocumentAsync. The Create methods only describe the pages; the Compose methods run when
 * GeneratePdf is called, so header dates and logo loading happen at generation time. Header, card,
 * footer and cell helpers are shared by both report kinds, and FormatValue turns every cell value
 * into tr-TR text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuateVel.Data;

namespace QuateVel.App.Services;

internal static class PdfExportService
{
    /// <summary>
    /// The only file-type choice offered by the save dialog, so the picker filters to *.pdf files
    /// and advertises the PDF MIME type.
    /// </summary>
    private static readonly FilePickerFileType PdfFileType = new("PDF Belgesi")
    {
        Patterns = new[] { "*.pdf" },
        MimeTypes = new[] { "application/pdf" }
    };
    
    /// <summary>
    /// A static constructor runs before any member of the class is used, so the QuestPDF license is
    /// always set before the first GeneratePdf call; QuestPDF refuses to generate without a
    /// configured license.
    /// </summary>
    static PdfExportService()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// Export path for the area list: a false result from the license check for DisaAktarma means
    /// nothing is built and false is returned; otherwise the result is SaveDocumentAsync's, which
    /// is false when the user cancels the dialog.
    /// </summary>
    public static async Task<bool> ExportAreasReportAsync(
        Control ownerControl,
        IReadOnlyList<AreaRow> rows,
        string? suggestedFileName = null)
    {
        if (!await AppLicenseService.EnsureFeatureAsync(ownerControl, LicenseFeature.DisaAktarma))
        {
            return false;
        }

        // Building the document here only records the page description; the real layout work and
        // any layout exception happen inside SaveDocumentAsync when the PDF is written.
        var document = CreateAreasDocument(rows);

        return await SaveDocumentAsync(
            ownerControl,
            suggestedFileName ?? "alanlar-raporu.pdf",
            document);
    }

    /// <summary>
    /// Thin public wrapper; the license check for printing (Yazdirma, not DisaAktarma) and the
    /// temp-file print happen in PrintAreasReportCoreAsync.
    /// </summary>
    public static Task<bool> PrintAreasReportAsync(
        Control ownerControl,
        IReadOnlyList<AreaRow> rows) => PrintAreasReportCoreAsync(ownerControl, rows);

    /// <summary>
    /// Generic export for any row type: columns supply header text, a value selector and a value
    /// kind per cell, and analysis, when given, adds a summary block above the table. An empty
    /// columns list makes CreateGenericDocument throw before any dialog opens.
    /// </summary>
    public static async Task<bool> ExportAsync<T>(
        Control ownerControl,
        string suggestedFileName,
        string reportTitle,
        string sectionName,
        IReadOnlyList<T> rows,
        IReadOnlyList<ExcelExportColumn<T>> columns,
        ReportAnalysisSection? analysis = null)
    {
        if (!await AppLicenseService.EnsureFeatureAsync(ownerControl, LicenseFeature.DisaAktarma))
        {
            return false;
        }

        var document = CreateGenericDocument(reportTitle, sectionName, rows, columns, analysis);

        return await SaveDocumentAsync(ownerControl, suggestedFileName, document);
    }

    /// <summary>
    /// Thin public wrapper over PrintCoreAsync; suggestedFileName is only used to derive the temp
    /// file prefix.
    /// </summary>
    public static Task<bool> PrintAsync<T>(
        Control ownerControl,
        string suggestedFileName,
        string reportTitle,
        string sectionName,
        IReadOnlyList<T> rows,
        IReadOnlyList<ExcelExportColumn<T>> columns,
        ReportAnalysisSection? analysis = null) => PrintCoreAsync(
        ownerControl,
        suggestedFileName,
        reportTitle,
        sectionName,
        rows,
        columns,
        analysis);

    /// <summary>
    /// Printing the area list uses the fixed prefix "alanlar-raporu" for the temp file name,
    /// matching the default export file name without its extension.
    /// </summary>
    private static async Task<bool> PrintAreasReportCoreAsync(
        Control ownerControl,
        IReadOnlyList<AreaRow> rows)
    {
        if (!await AppLicenseService.EnsureFeatureAsync(ownerControl, LicenseFeature.Yazdirma))
        {
            return false;
        }

        var document = CreateAreasDocument(rows);

        return await PrintDocumentAsync("alanlar-raporu", document);
    }

    private static async Task<bool> PrintCoreAsync<T>(
        Control ownerControl,
        string suggestedFileName,
        string reportTitle,
        string sectionName,
        IReadOnlyList<T> rows,
        IReadOnlyList<ExcelExportColumn<T>> columns,
        ReportAnalysisSection? analysis)
    {
        if (!await AppLicenseService.EnsureFeatureAsync(ownerControl, LicenseFeature.Yazdirma))
        {
            return false;
        }

        var document = CreateGenericDocument(reportTitle, sectionName, rows, columns, analysis);

        // The extension is stripped because PrintDocumentAsync appends its own timestamp, GUID and
        // ".pdf"; for "satislar.pdf" the prefix becomes "satislar".
        return await PrintDocumentAsync(
            Path.GetFileNameWithoutExtension(suggestedFileName),
            document);
    }

    /// <summary>
    /// Area report page setup: A4 landscape, 28pt margins and a 9.5pt default text style, with the
    /// fixed area header, area content and shared footer. The page settings are the same as
    /// CreateGenericDocument's.
    /// </summary>
    private static Document CreateAreasDocument(IReadOnlyList<AreaRow> rows)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(28);
                page.DefaultTextStyle(x => x
                    .FontSize(9.5f)
                    .FontFamily("Segoe UI")
                    .FontColor("#1B1F1C"));

                page.Header().Element(ComposeAreasHeader);
                page.Content().Element(x => ComposeAreasContent(x, rows));
                page.Footer().Element(ComposeFooter);
            });
        });
    }

    /// <summary>
    /// Generic report page setup, matching the area report except for a titled module header and
    /// column-driven content.
    /// </summary>
    private static Document CreateGenericDocument<T>(
        string reportTitle,
        string sectionName,
        IReadOnlyList<T> rows,
        IReadOnlyList<ExcelExportColumn<T>> columns,
        ReportAnalysisSection? analysis)
    {
        // A table with no column definitions cannot hold cells, and the empty-state cell would
        // need ColumnSpan(0), so zero columns is rejected up front.
        if (columns.Count == 0)
        {
            throw new InvalidOperationException("PDF dışa aktarımı için en az bir sütun tanımı gerekir.");
        }

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(28);
                page.DefaultTextStyle(x => x
                    .FontSize(9.5f)
                    .FontFamily("Segoe UI")
                    .FontColor("#1B1F1C"));

                page.Header().Element(x => ComposeModuleHeader(
                    x,
                    reportTitle));

                page.Content().Element(x => ComposeReportContent(x, rows, columns, analysis));
                page.Footer().Element(ComposeFooter);
            });
        });
    }

    /// <summary>
    /// Picks a destination with the platform save dialog and streams the PDF into it. Returns false
    /// only on cancel; every generation or write failure is rethrown as InvalidOperationException
    /// with a user-facing message and the original exception as inner.
    /// </summary>
    private static async Task<bool> SaveDocumentAsync(
        Control ownerControl,
        string suggestedFileName,
        Document document)
    {
        // The storage provider is reached through the window that hosts ownerControl; a control
        // not yet attached to a window yields no TopLevel and so hits the throw below.
        var topLevel = TopLevel.GetTopLevel(ownerControl);
        if (topLevel?.StorageProvider is not { } storageProvider)
        {
            throw new InvalidOperationException("Dosya kayıt penceresi açılamadı.");
        }

        var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "PDF raporunu kaydet",
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "pdf",
            FileTypeChoices = [PdfFileType],
            ShowOverwritePrompt = true
        });

        // A null file means the user closed the dialog without choosing a location.
        if (file is null)
        {
            return false;
        }

        try
        {
            await using var stream = await file.OpenWriteAsync();
            // GeneratePdf runs the whole layout here, so layout errors from the Compose methods
            // surface inside this try and are wrapped by the general catch.
            document.GeneratePdf(stream);
            await stream.FlushAsync();
            return true;
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException("PDF dosyası kaydedilemedi. Dosya açık olabilir veya seçilen konuma yazma izni olmayabilir.", ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new InvalidOperationException("Seçilen konuma PDF kaydetme izni yok.", ex);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("PDF oluşturulurken beklenmeyen bir hata oluştu.", ex);
        }
    }

    /// <summary>
    /// Writes the PDF to a temp print folder and opens it with the shell's default handler for
    /// .pdf; the app itself never talks to a printer. The method is synchronous and returns a
    /// completed task with true once the open request has been made.
    /// </summary>
    private static Task<bool> PrintDocumentAsync(string fileNamePrefix, Document document)
    {
        var printDirectory = Path.Combine(Path.GetTempPath(), "QUATEVEL", "Print");
        // CreateDirectory does nothing when the folder already exists, so this is safe to call on
        // every print.
        Directory.CreateDirectory(printDirectory);

        // A blank or whitespace prefix, such as from an empty suggested file name, falls back to
        // "rapor".
        var safePrefix = string.IsNullOrWhiteSpace(fileNamePrefix) ? "rapor" : fileNamePrefix;
        // The timestamp plus a 32-hex-digit GUID keeps names unique even for two prints in the
        // same second, e.g. "rapor-20240101-093000-<guid>.pdf", so an open viewer never blocks a
        // new file.
        var filePath = Path.Combine(printDirectory, $"{safePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.pdf");

        document.GeneratePdf(filePath);
        // UseShellExecute is required for a document path as FileName; with it off, Process.Start
        // would try to run the .pdf as an executable.
        Process.Start(new ProcessStartInfo
        {
            FileName = filePath,
            UseShellExecute = true
        });

        return Task.FromResult(true);
    }

    /// <summary>
    /// Area report header: optional logo, the fixed title, and a right-aligned report date,
    /// followed by a divider line. Its layout is the same as ComposeBrandedHeader with a fixed
    /// title.
    /// </summary>
    private static void ComposeAreasHeader(IContainer container)
    {
        var logoBytes = TryLoadQuatevelLogo();

        container.Column(column =>
        {
            column.Spacing(10);

            column.Item().Row(row =>
            {
                row.RelativeItem(1).Row(innerRow =>
                {
                    // Without a logo the image slot is omitted and the title's left padding drops
                    // from 14 to 0, so the title starts at the page edge.
                    if (logoBytes is not null)
                    {
                        innerRow.ConstantItem(190)
                            .Height(72)
                            .AlignMiddle()
                            .Image(logoBytes)
                            .FitArea();
                    }

                    innerRow.RelativeItem(1)
                        .PaddingLeft(logoBytes is null ? 0 : 14)
                        .AlignMiddle()
                        .Text("ALANLAR RAPORU")
                        .FontSize(20)
                        .SemiBold()
                        .FontColor("#163B2D");
                });

                row.ConstantItem(170)
                    .AlignRight()
                    .Column(right =>
                    {
                        right.Item().Text("Rapor Tarihi").FontSize(9).FontColor("#5F6B63");
                        // Uses the generation-time clock in tr-TR form, e.g. "05.03.2025 14:07".
                        right.Item().Text(DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("tr-TR")))
                            .FontSize(11)
                            .SemiBold()
                            .FontColor("#163B2D");
                    });
            });

            column.Item().LineHorizontal(1).LineColor("#D9E3DD");
        });
    }

    /// <summary>
    /// Generic report header; the title is upper-cased with tr-TR rules so a dotted "i" becomes "İ"
    /// (e.g. "fiyat" becomes "FİYAT"), where invariant casing would give "I".
    /// </summary>
    private static void ComposeModuleHeader(
        IContainer container,
        string reportTitle)
    {
        ComposeBrandedHeader(
            container,
            TryLoadQuatevelLogo(),
            reportTitle.ToUpper(CultureInfo.GetCultureInfo("tr-TR")));
    }

    /// <summary>
    /// Shared layout for titled headers: a 190pt by 72pt logo slot fitted to its area, the title
    /// beside it, and a 170pt date column on the right, then a thin divider.
    /// </summary>
    private static void ComposeBrandedHeader(IContainer container, byte[]? logoBytes, string reportTitle)
    {
        container.Column(column =>
        {
            column.Spacing(10);

            column.Item().Row(row =>
            {
                row.RelativeItem(1).Row(innerRow =>
                {
                    if (logoBytes is not null)
                    {
                        innerRow.ConstantItem(190)
                            .Height(72)
                            .AlignMiddle()
                            .Image(logoBytes)
                            .FitArea();
                    }

                    innerRow.RelativeItem(1)
                        .PaddingLeft(logoBytes is null ? 0 : 14)
                        .AlignMiddle()
                        .Text(reportTitle)
                        .FontSize(20)
                        .SemiBold()
                        .FontColor("#163B2D");
                });

                row.ConstantItem(170)
                    .AlignRight()
                    .Column(right =>
                    {
                        right.Item().Text("Rapor Tarihi").FontSize(9).FontColor("#5F6B63");
                        right.Item().Text(DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("tr-TR")))
                            .FontSize(11)
                            .SemiBold()
                            .FontColor("#163B2D");
                    });
            });

            column.Item().LineHorizontal(1).LineColor("#D9E3DD");
        });
    }

    /// <summary>
    /// Computes four summary figures and lays them out as cards above the area table. Rows with no
    /// Metrekare count toward the record total but not toward the average or the largest area.
    /// </summary>
    private static void ComposeAreasContent(IContainer container, IReadOnlyList<AreaRow> rows)
    {
        var culture = CultureInfo.GetCultureInfo("tr-TR");
        var totalCount = rows.Count;
        // Nulls add 0, so the total equals the sum of the rows that have a value.
        var totalArea = rows.Sum(x => x.Metrekare ?? 0);
        // The average divides by rows that have a value, not by all rows: values 100, null and 50
        // give total 150, average 75, record count 3. With no valued rows the average is 0.
        var averageArea = rows.Where(x => x.Metrekare.HasValue).ToList() is { Count: > 0 } averageRows
            ? totalArea / averageRows.Count
            : 0;
        // OrderByDescending is a stable sort, so when two areas share the largest value the first
        // one in rows wins; with no valued rows this is null and the card shows "-" and "Veri
        // yok".
        var largestArea = rows.Where(x => x.Metrekare.HasValue)
            .OrderByDescending(x => x.Metrekare!.Value)
            .FirstOrDefault();

        container.Column(column =>
        {
            column.Spacing(16);

            column.Item().Row(row =>
            {
                row.Spacing(10);

                row.RelativeItem(1).Element(x => ComposeSummaryCard(
                    x,
                    "Toplam Alan",
                    totalCount.ToString(culture),
                    "Kayıt"));

                row.RelativeItem(1).Element(x => ComposeSummaryCard(
                    x,
                    "Toplam Metrekare",
                    totalArea.ToString("#,##0.##", culture),
                    "m²"));

                row.RelativeItem(1).Element(x => ComposeSummaryCard(
                    x,
                    "Ortalama Metrekare",
                    averageArea.ToString("#,##0.##", culture),
                    "m²"));

                row.RelativeItem(1).Element(x => ComposeSummaryCard(
                    x,
                    "En Büyük Alan",
                    largestArea?.Ad ?? "-",
                    largestArea?.Metrekare?.ToString("#,##0.##", culture) is { } size
                        ? $"{size} m²"
                        : "Veri yok"));
            });

            column.Item().Element(x => ComposeAreasTable(x, rows));
        });
    }

    /// <summary>
    /// Bordered, rounded card with three stacked texts: a small title, a large value and a small
    /// subtitle. Used by both the area summary and the analysis summary.
    /// </summary>
    private static void ComposeSummaryCard(IContainer container, string title, string value, string subtitle)
    {
        container
            .Background("#F6FAF7")
            .Border(1)
            .BorderColor("#D9E3DD")
            .CornerRadius(8)
            .Padding(12)
            .Column(column =>
            {
                column.Spacing(4);
                column.Item().Text(title).FontSize(9).FontColor("#5F6B63");
                column.Item().Text(value).FontSize(16).SemiBold().FontColor("#163B2D");
                column.Item().Text(subtitle).FontSize(8).FontColor("#7A877F");
            });
    }

    /// <summary>
    /// Seven-column area table: fixed widths for ID, Metrekare and creation date, relative widths
    /// for the text columns. The header block repeats on every page the table spans.
    /// </summary>
    private static void ComposeAreasTable(IContainer container, IReadOnlyList<AreaRow> rows)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.ConstantColumn(34);
                columns.RelativeColumn(1.2f);
                columns.RelativeColumn(1);
                columns.RelativeColumn(1.2f);
                columns.ConstantColumn(76);
                columns.RelativeColumn(1.5f);
                columns.ConstantColumn(120);
            });

            table.Header(header =>
            {
                header.Cell().Element(HeaderCell).AlignCenter().Text("ID").SemiBold().FontSize(9).FontColor(Colors.White);
                header.Cell().Element(HeaderCell).Text("Ad").SemiBold().FontSize(9).FontColor(Colors.White);
                header.Cell().Element(HeaderCell).Text("Tür").SemiBold().FontSize(9).FontColor(Colors.White);
                header.Cell().Element(HeaderCell).Text("Konum").SemiBold().FontSize(9).FontColor(Colors.White);
                header.Cell().Element(HeaderCell).AlignRight().Text("Metrekare").SemiBold().FontSize(9).FontColor(Colors.White);
                header.Cell().Element(HeaderCell).Text("Notlar").SemiBold().FontSize(9).FontColor(Colors.White);
                header.Cell().Element(HeaderCell).Text("Oluşturma Tarihi").SemiBold().FontSize(9).FontColor(Colors.White);
            });

            // An empty list gets one cell spanning all seven columns; without the span the message
            // would fill only the first column slot.
            if (rows.Count == 0)
            {
                table.Cell().ColumnSpan(7).Element(c => AreasBodyCell(c, false))
                    .AlignCenter()
                    .PaddingVertical(18)
                    .Text("Kayıt bulunamadı.")
                    .FontColor("#5F6B63");
                // Returning here skips the row loop, which would add nothing anyway, and leaves
                // the table with just the header and message.
                return;
            }

            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // Odd row indexes get the alternate background, so rows 0, 2, 4 are plain and 1,
                // 3, 5 shaded.
                var alternate = i % 2 == 1;

                // QuestPDF places cells left to right and wraps after seven, so exactly seven
                // cells must be added per row in the header's order, or every later row shifts.
                table.Cell().Element(c => AreasBodyCell(c, alternate))
                    .AlignCenter()
                    .Text(row.Id.ToString(CultureInfo.GetCultureInfo("tr-TR")));
                table.Cell().Element(c => AreasBodyCell(c, alternate)).Text(row.Ad);
                table.Cell().Element(c => AreasBodyCell(c, alternate)).Text(row.Tur);
                table.Cell().Element(c => AreasBodyCell(c, alternate)).Text(row.Konum ?? string.Empty);
                table.Cell().Element(c => AreasBodyCell(c, alternate))
                    .AlignRight()
                    .Text(FormatValue(row.Metrekare, ExcelValueKind.Number));
                table.Cell().Element(c => AreasBodyCell(c, alternate)).Text(row.Notlar ?? string.Empty);
                table.Cell().Element(c => AreasBodyCell(c, alternate)).Text(FormatValue(row.OlusturmaTarihi, ExcelValueKind.DateTime));
            }
        });
    }

    /// <summary>
    /// Generic report body: the optional analysis block, then the data table, spaced 14pt apart.
    /// </summary>
    private static void ComposeReportContent<T>(
        IContainer container,
        IReadOnlyList<T> rows,
        IReadOnlyList<ExcelExportColumn<T>> columns,
        ReportAnalysisSection? analysis)
    {
        container.Column(column =>
        {
            column.Spacing(14);

            if (analysis is not null)
            {
                column.Item().Element(x => ComposeAnalysisSummary(x, analysis));
            }

            column.Item().Element(x => ComposeTable(x, rows, columns));
        });
    }

    /// <summary>
    /// Boxed analysis section with four summary cards, a largest-item line and a period comparison
    /// chart. All text comes pre-formatted from the analysis object.
    /// </summary>
    private static void ComposeAnalysisSummary(IContainer container, ReportAnalysisSection analysis)
    {
        // The chart image is rendered before layout; when the renderer yields null, an italic note
        // replaces the chart instead of failing the report.
        var chartBytes = ReportChartRenderer.CreateComparisonBarChart(analysis);

        container
            .Border(1)
            .BorderColor("#DCE5DE")
            .CornerRadius(8)
            .Padding(14)
            .Column(column =>
            {
                column.Spacing(12);

                column.Item().Text("Analiz Özeti").FontSize(14).SemiBold().FontColor("#163B2D");

                column.Item().Row(row =>
                {
                    row.Spacing(10);

                    row.RelativeItem(1).Element(x => ComposeSummaryCard(
                        x,
                        analysis.TotalLabel,
                        analysis.FormattedTotal,
                        analysis.FormattedChange));

                    row.RelativeItem(1).Element(x => ComposeSummaryCard(
                        x,
                        "Toplam İşlem Sayısı",
                        analysis.FormattedCount,
                        analysis.CurrentPeriodLabel));

                    row.RelativeItem(1).Element(x => ComposeSummaryCard(
                        x,
                        analysis.AverageLabel,
                        analysis.FormattedAverage,
                        $"Önceki dönem: {analysis.FormattedPreviousTotal}"));

                    row.RelativeItem(1).Element(x => ComposeSummaryCard(
                        x,
                        analysis.TopGroupLabel,
                        analysis.TopGroupText,
                        analysis.LargestItemLabel));
                });

                // LargestItemLabel appears both as the fourth card's subtitle and as the label of
                // this line.
                column.Item().Text($"{analysis.LargestItemLabel}: {analysis.LargestItemText}")
                    .FontSize(9)
                    .FontColor("#5F6B63");

                if (chartBytes is not null)
                {
                    column.Item()
                        .PaddingTop(4)
                        .Height(170)
                        .AlignCenter()
                        .Image(chartBytes)
                        .FitArea();
                }
                else
                {
                    column.Item()
                        .PaddingTop(6)
                        .Text("Dönem karşılaştırması grafiği oluşturulamadı.")
                        .FontSize(9)
                        .FontColor("#7A877F")
                        .Italic();
                }
            });
    }

    /// <summary>
    /// Column-driven table: one equal-width relative column per definition, a header cell per
    /// column, then one cell per column for every row. Cell text comes from the column's
    /// ValueSelector and is formatted according to its ValueKind.
    /// </summary>
    private static void ComposeTable<T>(
        IContainer container,
        IReadOnlyList<T> rows,
        IReadOnlyList<ExcelExportColumn<T>> columns)
    {
        container.PaddingTop(12).Table(table =>
        {
            table.ColumnsDefinition(definition =>
            {
                foreach (var column in columns)
                {
                    definition.RelativeColumn();
                }
            });

            table.Header(header =>
            {
                foreach (var column in columns)
                {
                    header.Cell().Element(HeaderCell)
                        .Text(column.Header)
                        .SemiBold()
                        .FontSize(9)
                        .FontColor(Colors.White);
                }
            });

            if (rows.Count == 0)
            {
                // The empty message spans every column; it uses BodyCell, which has no background
                // fill, unlike the data cells.
                table.Cell().ColumnSpan((uint)columns.Count).Element(BodyCell)
                    .AlignCenter()
                    .PaddingVertical(20)
                    .Text("Kayıt bulunamadı.")
                    .FontColor("#5F6B63");
                return;
            }

            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var alternate = rowIndex % 2 == 1;
                var row = rows[rowIndex];

                // Cells are added in column order for each row, which keeps each value under its
                // own header as QuestPDF fills the grid left to right.
                foreach (var column in columns)
                {
                    var value = column.ValueSelector(row);
                    table.Cell().Element(c => TableBodyCell(c, alternate)).Text(FormatValue(value, column.ValueKind));
                }
            }
        });
    }

    /// <summary>
    /// Shared footer: generator text on the left and a "Sayfa X / Y" counter whose numbers QuestPDF
    /// fills in per page at generation time.
    /// </summary>
    private static void ComposeFooter(IContainer container)
    {
        container.Row(row =>
        {
            row.RelativeItem().Text("QUATEVEL tarafından oluşturuldu")
                .FontSize(8)
                .FontColor("#7A877F");

            row.ConstantItem(90).AlignCenter().Text(text =>
            {
                text.Span("Sayfa ").FontColor("#5F6B63");
                text.CurrentPageNumber();
                text.Span(" / ").FontColor("#5F6B63");
                text.TotalPages();
            });
        });
    }

    /// <summary>
    /// Looks for the logo file in a fixed candidate order and returns the trimmed bytes of the
    /// first file that exists, or null when none is found. An exception on one path is swallowed
    /// and the next path is tried, so a missing or unreadable logo never stops the report.
    /// </summary>
    private static byte[]? TryLoadQuatevelLogo()
    {
        var baseDirectory = AppContext.BaseDirectory;

        var candidatePaths = new[]
        {
            "/mnt/data/quatevel-logo.png",
            @"C:\mnt\data\quatevel-logo.png",
            Path.Combine(baseDirectory, "Assets", "quatevel-logo.png"),
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "Assets", "quatevel-logo.png"))
        };

        foreach (var path in candidatePaths)
        {
            try
            {
                if (File.Exists(path))
                {
                    return TrimLogoWhitespace(File.ReadAllBytes(path));
                }
            }
            catch
            {
                // Logoyu PDF'ye basamasak bile rapor oluşturmaya devam et.
            }
        }

        return null;
    }

    /// <summary>
    /// Crops near-white or transparent borders from the logo so it fills the fixed image slot
    /// better. It scans every pixel for the bounding box of visible content, pads that box by 8px,
    /// and re-encodes the crop as PNG. If decoding or any later step throws, the untouched source
    /// bytes are returned.
    /// </summary>
    private static byte[]? TrimLogoWhitespace(byte[] sourceBytes)
    {
        try
        {
            using var sourceStream = new MemoryStream(sourceBytes);
            using var bitmap = new System.Drawing.Bitmap(sourceStream);

            // The bounds start inverted (left at width, right at -1) so the first visible pixel
            // sets all four; if none is found they stay inverted.
            var left = bitmap.Width;
            var top = bitmap.Height;
            var right = -1;
            var bottom = -1;

            for (var y = 0; y < bitmap.Height; y++)
            {
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var pixel = bitmap.GetPixel(x, y);
                    // A pixel counts as content when its alpha is above 20 and at least one
                    // channel is 245 or below; pure white (255,255,255) or a nearly transparent
                    // pixel is treated as background, while (250,250,240) counts.
                    var hasVisibleContent = pixel.A > 20 &&
                                             (pixel.R <= 245 || pixel.G <= 245 || pixel.B <= 245);

                    if (!hasVisibleContent)
                    {
                        continue;
                    }

                    if (x < left) left = x;
                    if (y < top) top = y;
                    if (x > right) right = x;
                    if (y > bottom) bottom = y;
                }
            }

            // An image with no visible pixel keeps its inverted bounds and is returned unchanged
            // rather than cropped to nothing.
            if (right < left || bottom < top)
            {
                return sourceBytes;
            }

            const int trimPadding = 8;

            // Padding is clamped to the image edges. Example: a 400x200 image with content
            // spanning x 50..349 and y 30..169 gives left 42, top 22, right 357, bottom 177, so a
            // 316x156 crop.
            left = Math.Max(0, left - trimPadding);
            top = Math.Max(0, top - trimPadding);
            right = Math.Min(bitmap.Width - 1, right + trimPadding);
            bottom = Math.Min(bitmap.Height - 1, bottom + trimPadding);

            // Width and height add 1 because right and bottom are inclusive pixel indexes.
            var rectangle = new System.Drawing.Rectangle(left, top, right - left + 1, bottom - top + 1);
            using var trimmed = bitmap.Clone(rectangle, bitmap.PixelFormat);
            using var outputStream = new MemoryStream();

            trimmed.Save(outputStream, System.Drawing.Imaging.ImageFormat.Png);
            return outputStream.ToArray();
        }
        catch
        {
            return sourceBytes;
        }
    }

    /// <summary>
    /// Header cell style: solid fill, thin border and padding. Callers set the white bold text
    /// themselves, since this only styles the container.
    /// </summary>
    private static IContainer HeaderCell(IContainer container)
    {
        return container
            .Background("#1F6F4A")
            .Border(1)
            .BorderColor("#DCE5DE")
            .PaddingVertical(8)
            .PaddingHorizontal(6);
    }

    /// <summary>
    /// Body cell style with only a bottom rule and no background; used for the empty-table message
    /// of the generic table.
    /// </summary>
    private static IContainer BodyCell(IContainer container)
    {
        return container
            .BorderBottom(1)
            .BorderColor("#E3EAE5")
            .PaddingVertical(7)
            .PaddingHorizontal(6);
    }

    /// <summary>
    /// Data cell style: alternate rows get a tinted background, others white, with a bottom rule
    /// and slightly taller padding than BodyCell.
    /// </summary>
    private static IContainer TableBodyCell(IContainer container, bool alternate)
    {
        var background = alternate ? (Color)"#F8FBF9" : Colors.White;
        return container
            .Background(background)
            .BorderBottom(1)
            .BorderColor("#E3EAE5")
            .PaddingVertical(8)
            .PaddingHorizontal(6);
    }

    /// <summary>
    /// Area table cells use exactly the same styling as TableBodyCell.
    /// </summary>
    private static IContainer AreasBodyCell(IContainer container, bool alternate)
    {
        return TableBodyCell(container, alternate);
    }

    /// <summary>
    /// Turns any cell value into display text. Null becomes empty; Number and Currency become
    /// two-decimal tr-TR numbers with no currency symbol (1234.5 becomes "1.234,50"); Date and
    /// DateTime become "dd.MM.yyyy" or "dd.MM.yyyy HH:mm". A value that fails its conversion, and
    /// every other kind, falls through to plain ToString.
    /// </summary>
    private static string FormatValue(object? value, ExcelValueKind valueKind)
    {
        if (value is null)
        {
            return string.Empty;
        }

        if ((valueKind == ExcelValueKind.Number || valueKind == ExcelValueKind.Currency) &&
            TryConvertToDouble(value, out var number))
        {
            return number.ToString("#,##0.00", CultureInfo.GetCultureInfo("tr-TR"));
        }

        if (valueKind == ExcelValueKind.Date &&
            TryConvertToDateTime(value, out var date))
        {
            return date.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR"));
        }

        if (valueKind == ExcelValueKind.DateTime &&
            TryConvertToDateTime(value, out var dateTime))
        {
            return dateTime.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("tr-TR"));
        }

        return value.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Boxed double, float, decimal, int and long convert directly; any other value, including
    /// strings and smaller integer types, goes through two text parses.
    /// </summary>
    private static bool TryConvertToDouble(object value, out double number)
    {
        switch (value)
        {
            case double d:
                number = d;
                return true;
            case float f:
                number = f;
                return true;
            case decimal m:
                number = (double)m;
                return true;
            case int i:
                number = i;
                return true;
            case long l:
                number = l;
                return true;
        }

        // The invariant parse excludes thousands separators so a Turkish decimal like "1,5" is not
        // read as 15; it then fails here and the tr-TR parse reads it as 1.5. "1234.5" succeeds on
        // the first parse, and "1.234,5" only on the second.
        return double.TryParse(value.ToString(), NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number) ||
               double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.GetCultureInfo("tr-TR"), out number);
    }

    /// <summary>
    /// DateTime values pass through unchanged; anything else is parsed as text, first with tr-TR
    /// rules (day before month) and then invariant rules, so "03.04.2025" reads as 3 April.
    /// </summary>
    private static bool TryConvertToDateTime(object value, out DateTime dateTime)
    {
        return value switch
        {
            DateTime dt => ReturnDateTime(dt, out dateTime),
            _ => DateTime.TryParse(value.ToString(), CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out dateTime) ||
                 DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime)
        };
    }

    /// <summary>
    /// Helper that lets a switch expression arm assign the out parameter and still produce true as
    /// the arm's value.
    /// </summary>
    private static bool ReturnDateTime(DateTime value, out DateTime dateTime)
    {
        dateTime = value;
        return true;
    }
}
