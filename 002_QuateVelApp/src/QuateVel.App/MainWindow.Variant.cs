/*
 * Builds the main window's components, then waits until the window is attached to the visual tree
 * to apply logo images, update the demo badge and restore the last page; the badge also refreshes
 * on every data-context change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QuateVel.App.Controls;
using QuateVel.App.Services;
using QuateVel.App.Views;
using QuateVel.Core.Models;
using QuateVel.Data;
using QuateVel.Licensing;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuateVel.App
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // The handler is never removed, so all three steps run again each time the window is
            // re-attached.
            AttachedToVisualTree += (_, _) =>
            {
                ApplyLogoImages();
                UpdateDemoBadge();
                RestoreLastPage();
            };
            DataContextChanged += (_, _) => UpdateDemoBadge();
        }
    }
}
