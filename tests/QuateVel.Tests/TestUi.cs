using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;

namespace QuateVel.Tests;

/// <summary>Small helpers for driving the real views headless: host, click, wait, and read/close DialogService windows.</summary>
public static class TestUi
{
    /// <summary>
    /// Static and shared by every test. It is not thread-safe, so tests run one at a time (test
    /// parallelization is disabled in TestSetup).
    /// </summary>
    private static readonly List<Window> Opened = new();

    /// <summary>
    /// The handlers are registered once per process, on first use of TestUi. A window opened before
    /// that is never in Opened.
    /// </summary>
    static TestUi()
    {
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Opened.Add(w));
        Window.WindowClosedEvent.AddClassHandler<Window>((w, _) => Opened.Remove(w));
    }

    public static Window Host(Control view)
    {
        // Fixed size so layout-dependent assertions, such as the licence page width range, give
        // the same result every time.
        var window = new Window { Width = 1400, Height = 900, Content = view };
        window.Show();
        // Runs the work queued by Show so the view is loaded before the test touches it.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Polls on the UI thread. Headless has no running loop, so RunJobs on each pass is what lets
    /// posted continuations run. With the defaults that is about 500 polls of 20 ms. Returns false
    /// on timeout instead of throwing.
    /// </summary>
    public static async Task<bool> WaitUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition()) return true;
            await Task.Delay(20);
        }
        // One last pass after the deadline, so a condition met during the final delay still
        // counts.
        Dispatcher.UIThread.RunJobs();
        return condition();
    }

    /// <summary>
    /// Matches only a Content equal to the given string. Throws InvalidOperationException when no
    /// button matches.
    /// </summary>
    public static Button FindButton(Control root, string content) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, content));

    /// <summary>
    /// Raises only the routed Click event; no pointer input is simulated.
    /// </summary>
    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static void Click(Control root, string content) => Click(FindButton(root, content));

    /// <summary>Open windows other than the given hosts (DialogService message/confirmation windows).</summary>
    public static IReadOnlyList<Window> Dialogs(params Window[] hosts) =>
        Opened.Where(w => w.IsVisible && !hosts.Contains(w)).ToList();

    /// <summary>
    /// TextBlocks inside buttons are skipped, so only the message text is returned, one line per
    /// block.
    /// </summary>
    public static string TextOf(Window window) =>
        string.Join("\n", window.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.FindLogicalAncestorOfType<Button>() is null).Select(t => t.Text));

    /// <summary>Waits for a dialog besides the hosts, returns its text and closes it.</summary>
    public static async Task<string?> TakeMessageAsync(Window host, int timeoutMs = 10000)
    {
        if (!await WaitUntil(() => Dialogs(host).Count > 0, timeoutMs)) return null;
        // Opened keeps opening order, so this is the earliest still-visible dialog.
        var dialog = Dialogs(host)[0];
        var text = TextOf(dialog);
        dialog.Close();
        // Lets the code awaiting the dialog's result continue.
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
        // Iterates over a copy because Close raises WindowClosedEvent, which removes the window
        // from Opened.
        foreach (var w in Opened.ToList()) w.Close();
        Dispatcher.UIThread.RunJobs();
    }
}

/// <summary>
/// Answers the host's save dialog (TopLevel.StorageProvider): registered in TestSetup through AppBuilder.With.
/// Avalonia's storage interfaces are not implementable in user code, so a DispatchProxy stands in for them.
/// </summary>
public sealed class SaveDialogAnswer : Avalonia.Controls.Platform.IStorageProviderFactory
{
    /// <summary>
    /// One shared instance. Answer changes it for every later save dialog.
    /// </summary>
    public static SaveDialogAnswer Instance { get; } = new();

    private string? _path;

    /// <summary>The options of the last save dialog asked for, or null.</summary>
    public Avalonia.Platform.Storage.FilePickerSaveOptions? Options { get; private set; }

    /// <summary>From now on the save dialog answers this path (null: the user cancels).</summary>
    public static SaveDialogAnswer Answer(string? path)
    {
        Instance._path = path;
        // Cleared so a test sees options only if a dialog was asked for after this call.
        Instance.Options = null;
        return Instance;
    }

    /// <summary>
    /// Only CanSave and SaveFilePickerAsync are answered. Any other member throws
    /// NotSupportedException with its name.
    /// </summary>
    public Avalonia.Platform.Storage.IStorageProvider CreateProvider(TopLevel topLevel) =>
        Answering.Create<Avalonia.Platform.Storage.IStorageProvider>((method, args) => method.Name switch
        {
            "SaveFilePickerAsync" => SaveFilePicker((Avalonia.Platform.Storage.FilePickerSaveOptions)args![0]!),
            "get_CanSave" => true,
            _ => throw new NotSupportedException(method.Name)
        });

    private Task<Avalonia.Platform.Storage.IStorageFile?> SaveFilePicker(Avalonia.Platform.Storage.FilePickerSaveOptions options)
    {
        Options = options;
        // Captured now, so a later Answer call does not change a file already returned.
        var path = _path;
        // A null result is what the caller sees as a cancelled dialog. File.Create overwrites an
        // existing file. new Uri needs an absolute path.
        return Task.FromResult(path is null ? null : Answering.Create<Avalonia.Platform.Storage.IStorageFile>((method, _) => method.Name switch
        {
            "get_Name" => Path.GetFileName(path),
            "get_Path" => new Uri(path),
            "OpenWriteAsync" => Task.FromResult<Stream>(File.Create(path)),
            "OpenReadAsync" => Task.FromResult<Stream>(File.OpenRead(path)),
            "Dispose" => null,
            _ => throw new NotSupportedException(method.Name)
        }));
    }

    public class Answering : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// Set by Create right after the proxy is built, before any call can reach Invoke.
        /// </summary>
        private Func<System.Reflection.MethodInfo, object?[]?, object?> _handler = null!;

        public static T Create<T>(Func<System.Reflection.MethodInfo, object?[]?, object?> handler)
        {
            // The generated type implements T and derives from Answering, so casting through
            // object reaches the handler field.
            var proxy = Create<T, Answering>();
            ((Answering)(object)proxy!)._handler = handler;
            return proxy;
        }

        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args) => _handler(method!, args);
    }
}
