/*
 * Builds small message and confirmation windows entirely in code. The public overloads differ only
 * in whether an owner is passed, and all of them funnel into two core methods. With an owner, the
 * window is shown modally and awaited until it closes. Without an owner, the window is shown
 * non-modally. A message then completes at once, while a confirmation waits for its Closed event.
 */
using System.Threading.Tasks;
using Avalonia.Controls;

namespace QuateVel.App;

internal static class DialogService
{
    /// <summary>
    /// With no owner, the returned task completes as soon as the window is shown, not when it is
    /// dismissed.
    /// </summary>
    public static Task ShowMessageAsync(string title, string text)
    {
        return ShowMessageCoreAsync(null, title, text);
    }

    /// <summary>
    /// Completes only after the owner-modal window closes.
    /// </summary>
    public static async Task ShowMessageAsync(Window owner, string title, string text)
    {
        await ShowMessageCoreAsync(owner, title, text);
    }

    public static Task<bool> ShowConfirmationAsync(string title, string text)
    {
        return ShowConfirmationCoreAsync(null, title, text);
    }

    public static Task<bool> ShowConfirmationAsync(Window owner, string title, string text)
    {
        return ShowConfirmationCoreAsync(owner, title, text);
    }

    private static async Task ShowMessageCoreAsync(Window? owner, string title, string text)
    {
        var okButton = new Button
        {
            Content = "Tamam",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
        };

        var window = new Window
        {
            Title = title,
            Width = 380,
            Height = 160,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(16),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    okButton,
                },
            },
        };

        // Closing through the title bar ends the dialog the same way as the button.
        okButton.Click += (_, _) => window.Close();
        if (owner is null)
        {
            window.Show();
        }
        else
        {
            await window.ShowDialog(owner);
        }
    }

    private static async Task<bool> ShowConfirmationCoreAsync(Window? owner, string title, string text)
    {
        // Stays false unless the proceed button runs, so cancelling or closing the window any
        // other way reports false.
        var result = false;

        var cancelButton = new Button { Content = "Vazgeç", Classes = { "secondary-button" } };
        var proceedButton = new Button { Content = "Devam Et", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        var buttonRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 10,
            Children = { cancelButton, proceedButton },
        };

        var window = new Window
        {
            Title = title,
            Width = 420,
            Height = 190,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(16),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    buttonRow,
                },
            },
        };

        // The dialog results passed to Close are not read. The method returns the captured result
        // variable instead.
        cancelButton.Click += (_, _) => window.Close(false);
        proceedButton.Click += (_, _) =>
        {
            result = true;
            window.Close(true);
        };

        if (owner is null)
        {
            // The Closed handler completes the task with the captured result. TrySetResult ignores
            // any later completion attempt.
            var closed = new TaskCompletionSource<bool>();
            window.Closed += (_, _) => closed.TrySetResult(result);
            window.Show();
            return await closed.Task;
        }

        // Resumes once the modal window closes, by which time result reflects whether proceed was
        // clicked.
        await window.ShowDialog(owner);
        return result;
    }
}
