using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;

namespace QuateVel.Tests;

/// <summary>Small helpers for driving the real views headless: host, click, wait, and read/close DialogService windows.</summary>
public static class TestUi
{
    private static readonly List<Window> Opened = new();

    static TestUi()
    {
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Opened.Add(w));
        Window.WindowClosedEvent.AddClassHandler<Window>((w, _) => Opened.Remove(w));
    }

    public static Window Host(Control view)
    {
        var window = new Window { Width = 1400, Height = 900, Content = view };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    public static async Task<bool> WaitUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition()) return true;
            await Task.Delay(20);
        }
        Dispatcher.UIThread.RunJobs();
        return condition();
    }

    public static Button FindButton(Control root, string content) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, content));

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static void Click(Control root, string content) => Click(FindButton(root, content));

    /// <summary>Open windows other than the given hosts (DialogService message/confirmation windows).</summary>
    public static IReadOnlyList<Window> Dialogs(params Window[] hosts) =>
        Opened.Where(w => w.IsVisible && !hosts.Contains(w)).ToList();

    public static string TextOf(Window window) =>
        string.Join("\n", window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

    /// <summary>Waits for a dialog besides the hosts, returns its text and closes it.</summary>
    public static async Task<string?> TakeMessageAsync(Window host, int timeoutMs = 10000)
    {
        if (!await WaitUntil(() => Dialogs(host).Count > 0, timeoutMs)) return null;
        var dialog = Dialogs(host)[0];
        var text = TextOf(dialog);
        dialog.Close();
        Dispatcher.UIThread.RunJobs();
        return text;
    }

    /// <summary>Waits for a confirmation dialog and presses the given button ("Devam Et" or "Vazgeç").</summary>
    public static async Task<string?> AnswerAsync(Window host, string buttonContent, int timeoutMs = 10000)
    {
        if (!await WaitUntil(() => Dialogs(host).Count > 0, timeoutMs)) return null;
        var dialog = Dialogs(host)[0];
        var text = TextOf(dialog);
        Click(FindButton(dialog, buttonContent));
        Dispatcher.UIThread.RunJobs();
        return text;
    }

    public static void CloseAll()
    {
        foreach (var w in Opened.ToList()) w.Close();
        Dispatcher.UIThread.RunJobs();
    }
}
