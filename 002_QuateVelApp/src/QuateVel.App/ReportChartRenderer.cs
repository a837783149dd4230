/*
 * Draws a two-bar PNG with SkiaSharp that compares the previous and the current period totals of a
 * ReportAnalysisSection, on a fixed 860 by 340 white canvas. Bar heights scale to the larger
 * absolute total. Each bar has its formatted value above it and its period label below it. A null
 * section, or any exception while drawing or encoding, gives null, so callers must handle a
 * missing chart.
 */
using System;
using QuateVel.App.Services;
using SkiaSharp;

namespace QuateVel.App;

internal static class ReportChartRenderer
{
    private const int Width = 860;
    private const int Height = 340;

    public static byte[]? CreateComparisonBarChart(ReportAnalysisSection? analysis)
    {
        if (analysis is null)
        {
            return null;
        }

        try
        {
            // Fixed Turkish labels are used when the section leaves the period labels null; the
            // previous period is drawn first, on the left.
            var bars = new[]
            {
                (Label: analysis.PreviousPeriodLabel ?? "Önceki Dönem", Value: analysis.Comparison.ToplamMiktar.OncekiToplam, Color: SKColor.Parse("#9DB8A8")),
                (Label: analysis.CurrentPeriodLabel ?? "Bu Dönem", Value: analysis.Comparison.ToplamMiktar.Toplam, Color: SKColor.Parse("#1F6F4A"))
            };

            using var surface = SKSurface.Create(new SKImageInfo(Width, Height));
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.White);

            using var typeface = SKTypeface.FromFamilyName("Segoe UI");
            using var titlePaint = new SKPaint { Color = SKColor.Parse("#163B2D"), IsAntialias = true, Typeface = typeface, TextSize = 22, FakeBoldText = true };
            using var textPaint = new SKPaint { Color = SKColor.Parse("#5F6B63"), IsAntialias = true, Typeface = typeface, TextSize = 17 };
            using var valuePaint = new SKPaint { Color = SKColor.Parse("#1B1F1C"), IsAntialias = true, Typeface = typeface, TextSize = 18, TextAlign = SKTextAlign.Center };
            using var axisPaint = new SKPaint { Color = SKColor.Parse("#D9E3DD"), StrokeWidth = 2, IsAntialias = true };

            canvas.DrawText(analysis.ChartTitle, 24, 36, titlePaint);

            // The bars rise from the axis at y = 288 (340 − 52). The top 80 px plus another 28 px
            // stay free, so the value text above the tallest bar (180 px high) still fits on the
            // canvas.
            const float top = 80;
            const float bottom = Height - 52;
            const float left = 40;
            const float right = Width - 40;
            canvas.DrawLine(left, bottom, right, bottom, axisPaint);

            // Both bars scale to the larger absolute total. For example, totals of 50 and 200 give
            // heights of 45 and 180 px, and a negative total is drawn upward at the height of its
            // absolute value.
            var max = Math.Max(Math.Abs(bars[0].Value), Math.Abs(bars[1].Value));
            // The slot is (820 − 40) / 2 = 390 px, so barWidth = min(180, 195) = 180.
            var slot = (right - left) / bars.Length;
            var barWidth = Math.Min(180, slot * 0.5f);

            for (var i = 0; i < bars.Length; i++)
            {
                var (label, value, color) = bars[i];
                // When both totals are 0, max is 0 and both heights stay 0 rather than dividing by
                // zero.
                var barHeight = max <= 0 ? 0 : (float)(Math.Abs(value) / max) * (bottom - top - 28);
                // This puts the bar centres at 40 + 195 = 235 and 40 + 390 + 195 = 625.
                var centerX = left + slot * i + slot / 2;

                using var barPaint = new SKPaint { Color = color, IsAntialias = true };
                canvas.DrawRoundRect(new SKRect(centerX - barWidth / 2, bottom - barHeight, centerX + barWidth / 2, bottom), 6, 6, barPaint);
                canvas.DrawText(analysis.FormatValue(value), centerX, bottom - barHeight - 10, valuePaint);

                // textPaint is created without centre alignment, so the alignment is set here
                // before the labels are drawn under their bars.
                textPaint.TextAlign = SKTextAlign.Center;
                canvas.DrawText(label, centerX, bottom + 28, textPaint);
            }

            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
        catch (Exception)
        {
            // Any failure, such as a null Comparison or an encoding error, returns null instead of
            // propagating.
            return null;
        }
    }
}
