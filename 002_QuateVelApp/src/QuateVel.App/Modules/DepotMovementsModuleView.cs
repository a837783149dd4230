using QuateVel.App.Infrastructure;
using QuateVel.Core.Domain;
using QuateVel.Core.Enums;
using QuateVel.Core.Exceptions;
using QuateVel.Helpers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace QuateVel.App.Modules;

public partial class DepotMovementsModuleView : UserControl
{
    private sealed record BatchOption(long Id, string DisplayName, string Status)
    {
        public override string ToString() => DisplayName;
    }

    private sealed record DepotOption(long Id, string DisplayName, string Type, bool IsActive)
    {
        public override string ToString() => DisplayName;
    }

    private sealed record OptionItem(string Value, string Label)
    {
        public override string ToString() => Label;
    }

    private async void OnSaveClick(object? sender, EventArgs e)
    {
        try
        {
            if (BatchSelect.SelectedItem is not BatchOption batchOption)
            {
                await GuiDialogs.WarnAsync("Укажите партию.", "Перемещение на склад");
                return;
            }

            if (!TryParseQuantity(out var quantity))
            {
                await GuiDialogs.WarnAsync("Количество должно быть числом.", "Перемещение на склад");
                return;
            }

            var movementType = (MovementTypeSelect.SelectedItem as OptionItem)?.Value ?? MovementType.ExpenseToDepot;
            var fromDepot = FromDepotSelect.SelectedItem as DepotOption;
            var toDepot = ToDepotSelect.SelectedItem as DepotOption;

            if (movementType == MovementType.ExpenseToDepot)
            {
                if (toDepot is null)
                {
                    await GuiDialogs.WarnAsync("Для перемещения на склад нужно выбрать целевой склад.", "Перемещение на склад");
                    return;
                }

                _ = await _catalogService.MoveBatchToDepotAsync(
                    batchOption.Id,
                    quantity,
                    toDepot.Id,
                    ResolveUnit(_selectedBatch),
                    event_date: DateOnly.FromDateTime(DocumentDateField.SelectedDate ?? DateTime.Today),
                    notes: NotesField.Text);
            }
            else if (movementType == MovementType.DepotTransfer)
            {
                if (fromDepot is null || toDepot is null)
                {
                    await GuiDialogs.WarnAsync("Для внутреннего перемещения нужно выбрать исходный и целевой склад.", "Перемещение на склад");
                    return;
                }

                _ = await _catalogService.TransferBetweenDepotsAsync(
                    batchOption.Id,
                    quantity,
                    fromDepot.Id,
                    toDepot.Id,
                    ResolveUnit(_selectedBatch),
                    event_date: DateOnly.FromDateTime(DocumentDateField.SelectedDate ?? DateTime.Today),
                    notes: NotesField.Text);
            }
            else
            {
                await GuiDialogs.WarnAsync("Для документа движения доступны только внутренние перемещения между складами и перемещение из расхода на склад.", "Перемещение на склад");
                return;
            }

            await RefreshContextAsync();
            await GuiDialogs.InfoAsync("Перемещение по складам проведено.", "Перемещение на склад");
        }
        catch (DomainException exception)
        {
            UiDispatcher.Post(() => _lastSaveStatus = exception.Message);
            await GuiDialogs.WarnAsync(exception.Message, "Перемещение на склад");
        }
        catch (UiFlowException exception)
        {
            UiDispatcher.Post(() => _lastSaveStatus = exception.Message);
            await GuiDialogs.WarnAsync(exception.Message, "Перемещение на склад");
        }
        catch (Exception exception)
        {
            UiDispatcher.Post(() => _lastSaveStatus = $"Ошибка: {exception.Message}");
            await GuiDialogs.ErrorAsync(exception.Message, "Перемещение на склад");
        }
    }
}
