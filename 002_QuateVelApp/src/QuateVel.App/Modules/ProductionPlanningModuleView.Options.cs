/*
 * Defines four static, read-only option tables that every instance of the view shares, built once
 * when the type is first initialised; each entry pairs an English value name with a Turkish label.
 */
using QuateVel.App;
using QuateVel.Core.Enums;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;

namespace QuateVel.App.Modules;

public partial class ProductionPlanningModuleView : UserControl
{
    private static readonly OptionItem[] PlanStatusOptions =
    [
        new("Draft", "Taslak"),
        new("Active", "Aktif"),
        new("Completed", "Tamamlandı"),
        new("Cancelled", "İptal")
    ];

    /// <summary>
    /// Item statuses have five entries, one more than plan statuses, because Delayed exists only at
    /// item level.
    /// </summary>
    private static readonly OptionItem[] PlanItemStatusOptions =
    [
        new("Planned", "Planlandı"),
        new("InProgress", "Devam Ediyor"),
        new("Delayed", "Gecikmiş"),
        new("Completed", "Tamamlandı"),
        new("Cancelled", "İptal")
    ];

    private static readonly OptionItem[] PriorityOptions =
    [
        new("Low", "Düşük"),
        new("Normal", "Normal"),
        new("High", "Yüksek"),
        new("Critical", "Kritik")
    ];

    private static readonly OptionItem[] SourceTypeOptions =
    [
        new("Seed", "Tohum"),
        new("ReadySeedling", "Hazır Fide"),
        new("Cutting", "Çelik"),
        new("GraftedSeedling", "Aşılı Fide")
    ];
}
