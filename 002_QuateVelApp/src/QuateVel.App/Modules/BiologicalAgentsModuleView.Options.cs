/*
 * Nests three private option records in the view, each overriding ToString so any control that
 * shows items through their string form displays a readable name rather than the record's default
 * output.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using QuateVel.App.Services;
using QuateVel.Licensing;
using QuateVel.Data;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using IOPath = System.IO.Path;

namespace QuateVel.App.Modules;

public partial class BiologicalAgentsModuleView : UserControl
{
    private sealed record OptionItem(string Value, string Label)
    {
        /// <summary>
        /// Only Label appears in the string form; Value is left out of it.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed record SupplierOption(long Id, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }

    private sealed record ProductOption(long Id, string DisplayName, int? TavsiyeRafOmruGun, bool AktifMi)
    {
        /// <summary>
        /// An inactive product gets a suffix on its name, so "X" becomes "X [Pasif]", while an
        /// active one shows its name unchanged.
        /// </summary>
        public override string ToString() => AktifMi ? DisplayName : $"{DisplayName} [Pasif]";
    }
}
