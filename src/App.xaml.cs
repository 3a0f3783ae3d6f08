/*
 * Chooses a Chinese or English interface at startup and allows one running instance per language
 * through a named local mutex. Chinese mode takes the mutex on creation and reports an existing
 * copy. English mode waits for the mutex in 50 ms slices for up to five seconds; meanwhile it asks
 * an existing English window to come forward through a registered window message, and exits if
 * that works. Unhandled dispatcher exceptions show a message and are marked handled. Two helpers
 * serve XAML: one loads image files into frozen bitmaps, the other picks a string for the chosen
 * language.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using OpenSteps.Core.Models;
using OpenSteps.Capture;

namespace OpenSteps.App;

public partial class App : Application
{
    Mutex? _instance;
    /// <summary>
    /// Set only when WaitOne granted ownership in English mode; OnExit releases the mutex only in
    /// that case.
    /// </summary>
    bool _ownsEnglishInstance;
    internal static GuideLanguage Language { get; private set; } = GuideLanguage.Chinese;
    internal static bool English => Language == GuideLanguage.English;
    internal static string Text(string chinese, string english) => GuideLanguageText.Text(Language, chinese, english);
    internal static string EnglishPreviewData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorriza", "StepGuideEnglishPreview");
    /// <summary>
    /// English wins if either the argument (case-insensitive) or the marker file beside the
    /// executable is present. This must run before any Text call, because Language is static.
    /// </summary>
    internal static void SelectLanguage(IEnumerable<string> arguments) =>
        Language = arguments.Contains("--language=en", StringComparer.OrdinalIgnoreCase) || File.Exists(Path.Combine(AppContext.BaseDirectory, "stepguide-english-preview.txt"))
            ? GuideLanguage.English
            : GuideLanguage.Chinese;
    protected override void OnStartup(StartupEventArgs e)
    {
        SelectLanguage(e.Args);
        // With initiallyOwned true (Chinese), created is false when another process already holds
        // the name. In English mode ownership comes from WaitOne below. The two languages use
        // different names, so one of each can run together.
        _instance = new Mutex(!English, Text("Local\\Dorriza.StepGuide", "Local\\Dorriza.StepGuide.EnglishPreview"), out var created);
        var activation = English ? new EnglishWindowActivation() : null;
        if (activation != null)
        {
            var starting = Stopwatch.StartNew();
            do
            {
                // AbandonedMutexException means the previous owner ended without releasing, yet
                // the wait still grants ownership.
                try { _ownsEnglishInstance = _instance.WaitOne(TimeSpan.FromMilliseconds(50)); }
                catch (AbandonedMutexException) { _ownsEnglishInstance = true; }
                if (_ownsEnglishInstance) break;
                // If no English window has been marked yet, for example because the other copy is
                // still starting, the loop waits and tries again.
                if (activation.ShowExisting()) { Shutdown(); return; }
            } while (starting.Elapsed < TimeSpan.FromSeconds(5));
            // After five seconds with neither ownership nor a successful activation, the process
            // quits without a message.
            if (!_ownsEnglishInstance) { Shutdown(); return; }
        }
        else if (!created)
        {
            MessageBox.Show("操作手册已打开，请切换到已打开的窗口。", "操作手册");
            Shutdown();
            return;
        }
        DispatcherUnhandledException += (_, args) => {
            MessageBox.Show(Text("操作未完成。请保存手册后重试；若仍有问题，可通过“更多 → 问题反馈”联系我们。", "The action could not be completed. Save your guide and try again. If the problem continues, use More → Feedback."), Text("操作手册", "StepGuide"));
            args.Handled = true;
        };
        base.OnStartup(e);
        var window = new MainWindow();
        MainWindow = window;
        // Register needs the window handle, which exists only once SourceInitialized has fired.
        if (activation != null) window.SourceInitialized += (_, _) => activation.Register(window);
        window.Show();
    }
    protected override void OnExit(ExitEventArgs e) { if (_ownsEnglishInstance) _instance?.ReleaseMutex(); _instance?.Dispose(); base.OnExit(e); }
}
/// <summary>
/// Marks this process's main window with a named window property and handles a registered message
/// by restoring the window. A second process finds the marked window by enumerating top-level
/// windows and posts that message.
/// </summary>
sealed class EnglishWindowActivation
{
    readonly string property = "Dorriza.StepGuide.EnglishPreview.Window";
    readonly uint message = RegisterWindowMessage("Dorriza.StepGuide.EnglishPreview.Activate");
    delegate bool VisitWindow(nint hwnd, nint data);
    [DllImport("user32.dll")]
    static extern bool EnumWindows(VisitWindow callback, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool SetProp(nint hwnd, string name, nint value);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint GetProp(nint hwnd, string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint RemoveProp(nint hwnd, string name);
    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool PostMessage(nint hwnd, uint message, nint wParam, nint lParam);
    internal void Register(MainWindow window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // A zero message means registration failed. Without the property the window cannot be
        // found, so no hook is added.
        if (message == 0 || !SetProp(handle, property, new IntPtr(1))) return;
        HwndSource.FromHwnd(handle)?.AddHook((nint _, int code, nint wParam, nint _, ref bool handled) => {
            if (code == message) { handled = true; window.RestoreActiveWindow(); }
            return IntPtr.Zero;
        });
        // The mark is removed only when the close goes ahead, so a cancelled close leaves the
        // window discoverable.
        window.Closing += (_, args) => { if (!args.Cancel) RemoveProp(handle, property); };
    }
    internal bool ShowExisting()
    {
        if (message == 0) return false;
        var activated = false;
        EnumWindows((hwnd, _) => {
            if (GetProp(hwnd, property) == IntPtr.Zero) return true;
            GetWindowThreadProcessId(hwnd, out var processId);
            if (processId == 0) return true;
            // Lets the target process bring its window to the foreground when it handles the
            // message.
            AllowSetForegroundWindow(processId);
            activated = PostMessage(hwnd, message, IntPtr.Zero, IntPtr.Zero);
            // Returning false stops enumeration after the first successful post.
            return !activated;
        }, IntPtr.Zero);
        return activated;
    }
}
public sealed class FileImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Returns null for non-string, blank or missing paths, so the bound image stays empty.
        if (value is not string path || string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        return ReadImage(path);
    }
    internal static BitmapImage? ReadImage(string path)
    {
        using var stream = File.OpenRead(path);
        var image = new BitmapImage();
        // OnLoad reads the whole stream before the using block closes the file. Freeze makes the
        // bitmap usable from other threads.
        image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
        return image;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
}
[System.Windows.Markup.MarkupExtensionReturnType(typeof(string))]
public sealed class LocalizedExtension(string chinese, string english) : System.Windows.Markup.MarkupExtension
{
    /// <summary>
    /// Evaluated when the XAML loads, so the text stays in the language chosen at startup.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => App.Text(chinese, english);
}
