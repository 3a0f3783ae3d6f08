/*
 * Obtains, verifies and stores a signed trial or license token that is bound to this computer,
 * then turns it into an app-wide status. The DesktopLicense constructor decrypts and verifies any
 * cached token. AcceptAsync posts to the trial or activate endpoint, verifies the reply with an
 * RSA public key and saves it through Product.AtomicWrite. State combines the claims, the wall
 * clock and a monotonic clock into a status string that Allowed and Description read. During a
 * trial, Checkpoint records the latest time seen, so a clock set back later shows as "clock".
 */
namespace OpenSteps.App;

using OpenSteps.Capture;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

static class Product
{
    public const string Id = "stepguide";
    public const string Version = "0.1.0";
    /// <summary>
    /// Uses the preview folder when App.English is set, otherwise a per-user folder under local
    /// application data.
    /// </summary>
    public static string Data => App.English
        ? App.EnglishPreviewData
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorriza", "StepGuide");
    public const string Site = "https://solleza.example";
    /// <summary>
    /// Static and shared by every instance: redirects are not followed, requests time out after 12
    /// seconds and response bodies are capped at about 1.6 MB.
    /// </summary>
    public static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = 1_600_000 };
    public static void Open(string url)
    {
        // A relative or malformed string throws here, and any scheme or host other than the single
        // accepted one throws before the shell is asked to open it.
        var uri = new Uri(url);
        if (uri.Scheme != "https" || uri.Host != "solleza.example") throw new InvalidOperationException("链接暂时无法打开。");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }
    public static void AtomicWrite(string file, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The unique temporary name lives beside the target, and CreateNew refuses to reuse an
        // existing file. An interrupted write therefore leaves the previous target untouched, and
        // the finally block removes the temporary file whenever the move did not happen.
        var temporary = $"{file}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { stream.Write(content); stream.Flush(true); }
            File.Move(temporary, file, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

/// <summary>
/// Both parts are base64 text, and Verify checks the signature over the UTF-8 bytes of the payload
/// text, not over the decoded payload.
/// </summary>
public sealed record SignedToken(string payload, string signature);
/// <summary>
/// Times are Unix milliseconds. The lowercase names are the JSON property names, and licenses keep
/// the default expires_at of 0.
/// </summary>
public sealed record LicenseClaims(string kind, string tool_id, string version, string device, long issued_at, long expires_at = 0, string order_id = null);
/// <summary>
/// lastSeen is the highest Time a trial has been checkpointed at; AcceptAsync seeds it with the
/// token's issued_at.
/// </summary>
sealed record LicenseCache(SignedToken token, long lastSeen = 0);

sealed class DesktopLicense
{
    readonly string _file;
    readonly string _device;
    readonly string _publicKey;
    readonly string _endpoint;
    readonly bool _international;
    readonly HttpClient _http;
    readonly Func<long> _now;
    LicenseCache _cache = new(null);
    LicenseClaims _claims;
    /// <summary>
    /// Wall-clock value that, together with _clock's elapsed time, gives Time a floor that cannot
    /// move backwards.
    /// </summary>
    long _anchor;
    readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Time of the last successful save, used to limit Checkpoint to one write per minute.
    /// </summary>
    long _lastSave;
    /// <summary>
    /// Set by any failed Save; it makes State report "storage" ahead of every other status.
    /// </summary>
    bool _storageError;
    public bool Busy { get; private set; }
    public static bool LiveInternational => ReadInternationalChannel() == "live";

    static string ReadInternationalChannel()
    {
        // A missing file raises FileNotFoundException, an IOException, so the result is null and
        // LiveInternational is false.
        try { return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "international-license-channel.txt")).Trim(); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Throws if the public key file is missing or DeviceIdentity cannot read a machine GUID.
    /// </summary>
    public DesktopLicense() : this(Product.Data, DeviceIdentity(), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "license-public.pem")), Product.Http) { }

    public static DesktopLicense International()
    {
        var publicKeyFile = Path.Combine(AppContext.BaseDirectory, "license-international-public.pem");
        if (!File.Exists(publicKeyFile)) return null;
        // Only "sandbox" and "live" select an endpoint; any other content means no international
        // instance.
        var slug = ReadInternationalChannel() switch { "sandbox" => "solleza-international", "live" => "solleza-international-live", _ => null };
        if (slug == null) return null;
        var endpoint = "https://commerce.solleza.example/api/" + slug + "/desktop";
        return new DesktopLicense(Product.Data, DeviceIdentity(), File.ReadAllText(publicKeyFile), Product.Http, null, endpoint, true);
    }

    /// <summary>
    /// Builds a 64-character lowercase hex id from the SHA-256 of a prefixed, lowercased machine
    /// GUID read through the 64-bit registry view. A value that is not a GUID throws.
    /// </summary>
    static string DeviceIdentity()
    {
        using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var raw = key?.GetValue("MachineGuid") as string;
        if (!Guid.TryParse(raw, out _)) throw new InvalidOperationException("暂时无法确认电脑信息，请重新打开程序。");
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("stepguide:" + raw.ToLowerInvariant()));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    internal DesktopLicense(string directory, string device, string publicKey, HttpClient http, Func<long> now = null, string endpoint = null, bool international = false)
    {
        _file = Path.Combine(directory, "license.secure");
        _device = device;
        _publicKey = publicKey;
        _http = http;
        _endpoint = endpoint ?? "https://commerce.solleza.example/api/solleza-commerce";
        _international = international;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The anchor starts at construction time; AcceptAsync moves it to a new token's issued_at.
        _anchor = _now();
        try
        {
            if (File.Exists(_file))
            {
                var protectedBytes = File.ReadAllBytes(_file);
                // Decrypts with the false flag, the reverse of the true call in Save. A failing
                // token still leaves _claims null, which reads as "unactivated".
                var cache = JsonSerializer.Deserialize<LicenseCache>(UserDataProtector.Transform(protectedBytes, false)) ?? new LicenseCache(null);
                _cache = cache;
                _claims = Verify(cache.token, _publicKey, _device, _international);
            }
        }
        catch { /* 授权缓存损坏时要求重新激活，不能影响手册编辑 */ _cache = new LicenseCache(null); }
    }

    public static LicenseClaims Verify(SignedToken token, string publicKey, string device, bool international = false)
    {
        try
        {
            // Checks run in a fixed order: size caps, canonical base64, RSA PKCS#1 SHA-256
            // signature, then the common claims. Any exception on the way also ends in null.
            if (token == null || token.payload.Length > 8192 || token.signature.Length > 2048) return null;
            var payloadBytes = Convert.FromBase64String(token.payload);
            var signatureBytes = Convert.FromBase64String(token.signature);
            // Rejects base64 that decodes but does not re-encode identically. For example, "Q Q=="
            // decodes like "QQ==" but fails here, so each signature matches only one payload text.
            if (Convert.ToBase64String(payloadBytes) != token.payload || Convert.ToBase64String(signatureBytes) != token.signature) return null;
            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.ImportFromPem(publicKey);
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(token.payload), signatureBytes, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1)) return null;
            var claims = JsonSerializer.Deserialize<LicenseClaims>(payloadBytes);
            if (claims == null || claims.tool_id != "stepguide" || claims.version != Product.Version || claims.device != device || claims.issued_at < 1) return null;
            // The international pattern has one more prefix letter. Because that letter is not
            // hex, order ids from one channel never match the other channel's pattern.
            if (claims.kind == "license" && Regex.IsMatch(claims.order_id ?? "", international ? "^AJS[a-f0-9]{24}$" : "^AJ[a-f0-9]{24}$")) return claims;
            // A trial must end after it starts and last at most 3 days, which is 259,200,000 ms.
            if (claims.kind == "trial" && claims.expires_at > claims.issued_at && claims.expires_at - claims.issued_at <= 3L * 24 * 60 * 60 * 1000) return claims;
        }
        catch { /* 激活码或签名无效时保持当前状态 */ }
        return null;
    }

    /// <summary>
    /// Setting the clock back cannot lower Time. With an anchor of 1,000,000, 60,000 ms elapsed and
    /// a wall clock of 500,000, Time is 1,060,000.
    /// </summary>
    public long Time => Math.Max(_now(), _anchor + _clock.ElapsedMilliseconds);
    public string State
    {
        get
        {
            if (_storageError) return "storage";
            if (_claims == null) return "unactivated";
            // Trials compare against the later of lastSeen and issued_at, with 5 minutes of
            // tolerance. With a floor of 10,000,000, a wall clock of 9,700,000 passes, while
            // 9,699,999 gives "clock".
            var trialFloor = _claims.kind == "trial" ? Math.Max(_cache.lastSeen, _claims.issued_at) : _claims.issued_at;
            /* 授权签名和工具标识有效仍不足以放行；checkpoint 只接受不回拨的墙钟时间，避免把整个容器改旧绕过陈旧缓存。 */
            if (_now() + 5L * 60 * 1000 < trialFloor) return "clock";
            if (_claims.kind == "license") return "activated";
            // Expiry uses Time rather than the wall clock, so moving the clock back does not
            // lengthen a trial.
            return Time < _claims.expires_at ? "trial" : "expired";
        }
    }
    public bool Allowed => State is "activated" or "trial";
    /// <summary>
    /// The trial text shows the expiry in local time; unknown states fall back to the unactivated
    /// prompt.
    /// </summary>
    public string Description => State switch
    {
        "activated" => App.Text("已激活 · v0.1.0 · 当前电脑永久使用", "Activated · v0.1.0 · Permanent access on this computer"),
        "trial" => App.Text("试用至 ", "Trial ends ") + DateTimeOffset.FromUnixTimeMilliseconds(_claims.expires_at).ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
        "expired" => App.Text("3 天试用已结束。激活后可继续录制，已有手册仍可编辑和导出。", "Your 3-day trial is over. Activate to keep recording. You can still edit and export saved guides."),
        "clock" => App.Text("电脑时间不准确，请校准后重新打开程序。", "Set your computer clock correctly, then reopen StepGuide."),
        "storage" => App.Text("授权信息未能保存，请检查磁盘空间后重试。", "Could not save the license. Check available disk space and retry."),
        _ => App.Text("联网开始 3 天试用，或输入已购买的激活码。", "Connect to the internet to start the 3-day trial or enter an activation code.")
    };

    void Save(LicenseCache cache)
    {
        try
        {
            // Encrypts with the true flag. Success clears _storageError; any failure sets it and
            // surfaces as IOException.
            var content = UserDataProtector.Transform(JsonSerializer.SerializeToUtf8Bytes(cache), true);
            Product.AtomicWrite(_file, content);
            _storageError = false;
            _lastSave = Time;
        }
        catch
        {
            _storageError = true;
            throw new IOException("无法保存授权信息。请检查磁盘空间或目录写入权限后重试。");
        }
    }
    public void Checkpoint()
    {
        // Runs only for an allowed trial, and at most once per 60,000 ms of Time. Callers must
        // expect the IOException that Save can throw.
        if (_claims?.kind != "trial" || !Allowed || Time - _lastSave < 60_000) return;
        // lastSeen only grows, which raises the floor State uses to detect a clock set back.
        _cache = _cache with { lastSeen = Math.Max(_cache.lastSeen, Time) };
        Save(_cache);
    }
    /// <summary>
    /// A null code requests a trial; otherwise it activates with the given code.
    /// </summary>
    public async Task AcceptAsync(string code = null)
    {
        // Returns quietly while a request is in flight or once the license is activated.
        if (Busy || State == "activated") return;
        // The code must be a fixed prefix, a dash and 32 uppercase hex digits; null skips this
        // check.
        if (code != null && !Regex.IsMatch(code, "^AJL-[A-F0-9]{32}$"))
            throw new InvalidOperationException(App.Text("请填写完整的激活码。", "Enter the full activation code."));
        Busy = true;
        try
        {
            using var response = await _http.PostAsJsonAsync(_endpoint + (code == null ? "/trial" : "/activate"), new { tool_id = Product.Id, version = Product.Version, device = _device, code });
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = document.RootElement;
            // Both a failing status and an "ok" of false lead to the server's error code being
            // mapped to a message. A missing or unknown code gets the generic one.
            if (!response.IsSuccessStatusCode || !root.GetProperty("ok").GetBoolean())
            {
                var error = root.TryGetProperty("code", out var value) ? value.GetString() : "";
                var message = error switch
                {
                    "TRIAL_EXPIRED" => App.Text("3 天试用已结束，请购买激活码。", "Your 3-day trial has ended."),
                    "DEVICE_LIMIT" => App.Text("激活码已用于另一台电脑。", "This code is already used on another computer."),
                    "INVALID_LICENSE" => App.Text("激活码无效或不适用于此版本。", "This code is not valid for this version."),
                    "RATE_LIMITED" => App.Text("操作较频繁，请稍后重试。", "Too many attempts. Try again later."),
                    _ => App.Text("授权服务暂不可用，请稍后重试。", "The license service is unavailable. Try again later.")
                };
                throw new InvalidOperationException(message);
            }
            var token = JsonSerializer.Deserialize<SignedToken>(root.GetProperty("data"));
            var claims = Verify(token, _publicKey, _device, _international);
            // The token kind must match the request, a license for a code and a trial for none.
            if (claims == null || claims.kind != (code == null ? "trial" : "license")) throw new InvalidOperationException(App.Text("授权验证未通过，请重试。", "The license could not be verified. Try again."));
            // Rejects tokens issued more than 5 minutes ahead of this computer's clock, the same
            // tolerance State uses.
            if (claims.issued_at > _now() + 5L * 60 * 1000) throw new InvalidOperationException("电脑时间不准确，请校准后重试。");
            // Captured before anything changes, so a failed save can leave a still-valid earlier
            // state usable.
            var wasAllowed = Allowed;
            var cache = new LicenseCache(token, claims.issued_at);
            try
            {
                Save(cache);
            }
            catch (IOException)
            {
                // The previous token is still in memory and valid, so the failed save does not
                // switch State to "storage", though the error is still thrown.
                if (wasAllowed) _storageError = false;
                // 激活码只能使用一次。激活还在线验证时保存失败，必须说明原码仍可重试，不能让用户误以为授权失败。
                if (code != null) throw new IOException("授权已验证，但无法保存在本机。请用原激活码重试。若仍失败，请检查磁盘空间和目录写入权限。");
                throw;
            }
            // In-memory state changes only after the save succeeds. The anchor and stopwatch
            // restart so that Time is at least issued_at plus elapsed time.
            _cache = cache;
            _claims = claims;
            _anchor = claims.issued_at;
            _clock.Restart();
            _lastSave = Time;
            // A verified and saved token can still be unusable, for example a trial that has
            // already expired by Time; its status text becomes the error.
            if (!Allowed) throw new InvalidOperationException(Description);
        }
        catch (HttpRequestException) { throw new InvalidOperationException(App.Text("无法连接授权服务，请检查网络后重试。", "Could not reach the license service. Check your connection and try again.")); }
        catch (TaskCanceledException) { throw new InvalidOperationException(App.Text("连接超时，请检查网络后重试。", "The request timed out. Check your connection and try again.")); }
        finally { Busy = false; }
    }
}
