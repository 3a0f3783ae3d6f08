/*
 * Loads, filters and tracks server announcements for the desktop app. The constructor reads the
 * saved map of message id to read revision. RefreshAsync replaces Items and Error from the remote
 * feed and then raises Changed. MarkRead stores revisions and saves them, and EventAsync reports
 * actions only for messages still listed and unexpired. SafeLink decides whether a message's link
 * path is acceptable.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
namespace OpenSteps.App;
/// <summary>A server announcement.</summary>
public sealed record Announcement(
    string id, int revision, string title, string summary, string body,
    long publish_at, long expires_at, string button_label, string url, string? locale = null);
internal sealed class DesktopMessages
{
    private readonly string _file;
    private readonly HttpClient _http;
    /// <summary>
    /// RefreshAsync does nothing while this is false, so Items stays empty.
    /// </summary>
    private readonly bool _connect;
    /// <summary>
    /// Is new for each instance and is sent with every event.
    /// </summary>
    private readonly string _session = Guid.NewGuid().ToString();
    private Dictionary<string, int> _seen = new();
    private readonly SemaphoreSlim _fetchLock = new(1, 1);
    private readonly string _locale = App.Text("zh-CN", "en");
    public event Action? Changed;
    public IReadOnlyList<Announcement> Items { get; private set; } = [];
    public string? Error { get; private set; }
    /// <summary>
    /// A revised message counts as unread again: a stored revision of 2 against a current revision
    /// of 3 counts it.
    /// </summary>
    public int Unread => Items.Count(m => !_seen.TryGetValue(m.id, out var v) || v != m.revision);
    public DesktopMessages(string? directory = null, HttpClient? http = null)
    {
        _file = Path.Combine(directory ?? Product.Data, "messages-read.json");
        _http = http ?? Product.Http;
        _connect = http is not null || !App.English || File.Exists(Path.Combine(AppContext.BaseDirectory,
            "international-license-channel.txt"));
        // A missing, unreadable or malformed file leaves an empty map, because all exceptions are
        // swallowed.
        try { if (File.Exists(_file)) _seen = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(_file)) ?? new(); } catch { }
    }
    /// <summary>Asks the hub for current announcements without sending watched guide names.</summary>
    public async Task RefreshAsync()
    {
        // WaitAsync(0) fails at once if another refresh holds the lock, so an overlapping call
        // returns without raising Changed.
        if (!_connect || !await _fetchLock.WaitAsync(0)) return;
        try
        {
            using var r = await _http.PostAsJsonAsync("https://commerce.vendor.example/api/vendor-ops/messages/feed",
                new { app = Product.Id, locale = _locale });
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            // A bad status, ok being false or a non-JSON body all reach the catch, which clears
            // Items and sets Error.
            if (!r.IsSuccessStatusCode || !doc.RootElement.GetProperty("ok").GetBoolean()) throw new IOException();
            var list = doc.RootElement.GetProperty("data").GetProperty("items").Deserialize<List<Announcement>>();
            // A list with more than 100 entries is rejected as a whole, not trimmed.
            if (list is null || list.Count > 100) throw new IOException();
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A missing locale counts as "zh-CN". An id must be "msg-" plus 24 lowercase hex
            // digits, and now must fall in the publish window, both in Unix milliseconds.
            Items = list.Where(m => (m.locale ?? "zh-CN") == _locale && System.Text.RegularExpressions.Regex.IsMatch(m.id, "^msg-[a-f0-9]{24}$") &&
                m.revision > 0 && m.publish_at <= now && m.expires_at > now).ToArray();
            Error = null;
        }
        catch { Items = Array.Empty<Announcement>(); Error = App.Text(
            "消息暂时无法加载，请检查网络后刷新。",
            "Could not load messages. Check your connection and refresh."); }
        finally { _fetchLock.Release(); Changed?.Invoke(); }
    }
    /// <summary>Stores only message identifiers and revisions locally.</summary>
    public void MarkRead(Announcement? item = null)
    {
        // With no argument, every current item is marked.
        foreach (var m in item is null ? Items : new[] { item }) _seen[m.id] = m.revision;
        // Caps the map at 300 entries, keeping the last ones in the dictionary's enumeration
        // order.
        _seen = _seen.TakeLast(300).ToDictionary(k => k.Key, k => k.Value);
        Product.AtomicWrite(_file, JsonSerializer.SerializeToUtf8Bytes(_seen));
        Changed?.Invoke();
    }
    /// <summary>Reports an event for a current, unexpired message.</summary>
    public async Task EventAsync(Announcement item, string kind)
    {
        // Ignores items not in the current list or already expired.
        if (!Items.Any(m => m.id == item.id && m.expires_at > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())) return;
        if (kind == "read") MarkRead(item);
        // The response is not checked, and any failure is ignored.
        try { using var r = await _http.PostAsJsonAsync("https://commerce.vendor.example/api/vendor-ops/messages/event",
            new { app = Product.Id, id = item.id, kind, session = _session, locale = _locale }); } catch { }
    }
    /// <summary>
    /// For "en", only two exact paths pass. Otherwise, for example, "/guides/abc-1/" passes, while
    /// "/guides/ABC/" or a null url fails.
    /// </summary>
    public static bool SafeLink(Announcement item) =>
        item.expires_at > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() && (item.locale == "en"
            ? item.url is "/en/contact/" or "/en/privacy/"
            : System.Text.RegularExpressions.Regex.IsMatch(item.url ?? "",
                "^/(?:tools|online-tools|guides)/[a-z0-9-]+/$|^/(?:membership|help|feedback)/$"));
}
