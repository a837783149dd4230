/*
 * Re-raises each of its three click handlers as a public event for Excel export, PDF export or
 * printing, with this panel as sender and the original routed arguments passed through unchanged.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace QuateVel.App.Controls;

public partial class ReportActionsPanel : UserControl
{
    /// <summary>
    /// These stay null until a host subscribes, so a click with no subscriber does nothing.
    /// </summary>
    public event EventHandler<RoutedEventArgs>? ExcelRequested;
    public event EventHandler<RoutedEventArgs>? PdfRequested;
    public event EventHandler<RoutedEventArgs>? PrintRequested;

    public ReportActionsPanel()
    {
        InitializeComponent();
    }

    private void ExportExcel_Click(object? sender, RoutedEventArgs e)
    {
        ExcelRequested?.Invoke(this, e);
    }

    private void ExportPdf_Click(object? sender, RoutedEventArgs e)
    {
        PdfRequested?.Invoke(this, e);
    }

    private void Print_Click(object? sender, RoutedEventArgs e)
    {
        PrintRequested?.Invoke(this, e);
    }
}
