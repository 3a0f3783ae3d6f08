/*
 * Shows the desktop licence and the announcement list, and routes button and selection events to
 * them. A one-minute timer checkpoints the licence and redraws its description, and trial or code
 * activation redraws it too, however it ends. Messages load once the window has loaded, and each
 * Changed event redraws the list, unread count and error.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace OpenSteps.App;

public partial class MainWindow : Window
{
    // The international channel applies when its files lie beside the program.
    readonly DesktopLicense _license = DesktopLicense.International() ?? new DesktopLicense();
    readonly DesktopMessages _messages = new();
    /// <summary>
    /// The first tick comes one minute after Start, not at startup.
    /// </summary>
    readonly DispatcherTimer _checkpoint = new() { Interval = TimeSpan.FromMinutes(1) };

    public MainWindow()
    {
        InitializeComponent();
        // Shows the description at once instead of waiting for the first tick a minute later.
        ShowLicense();
        // A failed save leaves the licence in its "storage" state, which the description tells.
        _checkpoint.Tick += (_, _) => { try { _license.Checkpoint(); } catch (IOException) { } ShowLicense(); };
        _checkpoint.Start();
        _messages.Changed += ShowMessages;
        Loaded += Refresh;
    }

    internal void RestoreActiveWindow()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    void ShowLicense() => LicenseText.Text = _license.Description;

    /// <summary>
    /// A null code asks for a trial, while ActivateCode passes the typed text.
    /// </summary>
    async void StartTrial(object sender, RoutedEventArgs e) => await Accept(null);

    async void ActivateCode(object sender, RoutedEventArgs e) => await Accept(CodeBox.Text);

    async Task Accept(string? code)
    {
        try { await _license.AcceptAsync(code); }
        catch (Exception exception) when (exception is InvalidOperationException or IOException)
        {
            MessageBox.Show(this, exception.Message, App.Text("操作手册", "StepGuide"));
        }
        finally { ShowLicense(); }
    }

    void ShowMessages()
    {
        // Items is replaced only by a refresh; keeping the same list keeps the selection.
        if (MessageList.ItemsSource != _messages.Items) MessageList.ItemsSource = _messages.Items;
        UnreadText.Text = App.Text("未读消息：", "Unread: ") + _messages.Unread;
        ErrorText.Text = _messages.Error ?? "";
    }

    async void Refresh(object sender, RoutedEventArgs e) => await _messages.RefreshAsync();

    void MarkAllRead(object sender, RoutedEventArgs e) => _messages.MarkRead();

    async void ShowMessage(object sender, SelectionChangedEventArgs e)
    {
        var item = MessageList.SelectedItem as Announcement;
        // With nothing selected, item is null, so these clear the fields and the button is hidden.
        SummaryText.Text = item?.summary;
        BodyText.Text = item?.body;
        LinkButton.Content = item?.button_label;
        LinkButton.Visibility = item != null && DesktopMessages.SafeLink(item) ? Visibility.Visible : Visibility.Collapsed;
        // The read event is sent only after the details are drawn, each time a message becomes
        // selected.
        if (item != null) await _messages.EventAsync(item, "read");
    }

    void OpenLink(object sender, RoutedEventArgs e)
    {
        // The stored url is a path appended to Product.Site, and the button that raises this is
        // visible only when SafeLink accepts the selected item.
        if (MessageList.SelectedItem is Announcement item) Product.Open(Product.Site + item.url);
    }
}
