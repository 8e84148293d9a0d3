/*
 * Keeps the app's license state: it posts activation and re-check requests to the license server,
 * accepts only tokens whose ECDSA signature verifies against the embedded public key and whose
 * machine id matches this machine's hash, and caches the accepted token as JSON in the given
 * directory. The constructor restores and re-verifies the cache, ActivateWithKey and
 * RevalidateAsync replace it through ApplyToken, and ClearLicense drops it. CurrentLicense is the
 * shared state that checks and descriptions read, and each successful apply or clear invokes the
 * subscribed change handlers. Network calls go through PostJsonAsync, which returns failures as
 * error text instead of throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Localization;

namespace App.Windowing;

// Licensing service: activates against the license server, verifies the signed token
// against this machine, caches it on disk and re-checks it periodically.
internal sealed class LicenseManager
{
    /// <summary>
    /// Six hours in seconds (21600 / 3600 = 6); compared with the gap between now and LastCheck,
    /// both in Unix seconds.
    /// </summary>
    private const double RecheckIntervalSeconds = 21600;

    private readonly string _licensePath;
    private LicenseState? _license;
    /// <summary>
    /// Multicast delegate of change subscribers, swapped atomically by the add and remove loops
    /// below and invoked after each successful apply or clear.
    /// </summary>
    private System.Action? _handlers;

    public LicenseState? CurrentLicense
    {
        get => _license;
        private set => _license = value;
    }

    public void AddChangedHandler(System.Action handler)
    {
        var current = _handlers;
        System.Action? snapshot;
        do
        {
            snapshot = current;
            // Combine builds a new list; CompareExchange stores it only if _handlers still equals
            // the snapshot it was built from and returns what it found, so if another thread
            // subscribed in between, the loop rebuilds from that newer list.
            var next = (System.Action?)System.Delegate.Combine(snapshot, handler);
            current = System.Threading.Interlocked.CompareExchange(ref _handlers, next, snapshot);
        }
        // Retry until the list swap lands without a racing subscriber being lost.
        while (current != snapshot);
    }

    public void RemoveChangedHandler(System.Action handler)
    {
        var current = _handlers;
        System.Action? snapshot;
        do
        {
            snapshot = current;
            // Same compare-and-swap loop as adding; Remove drops the last matching occurrence and
            // leaves the list unchanged for a handler that was never added.
            var next = (System.Action?)System.Delegate.Remove(snapshot, handler);
            current = System.Threading.Interlocked.CompareExchange(ref _handlers, next, snapshot);
        }
        while (current != snapshot);
    }

    public LicenseManager(string directory)
    {
        // Loading runs immediately, so CurrentLicense is already set or null when the constructor
        // returns, before any handler can subscribe.
        _licensePath = Path.Combine(directory, StringTable.GetText56());
        LoadLicense();
    }

    /// <summary>
    /// Unix seconds as a double, the same units as ExpiresAt, IssuedAt and LastCheck.
    /// </summary>
    private static double Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    // A valid token still expires: active only if the stored expiry is in the future and
    // the status is one of the licensed ones.
    public bool HasActiveLicense()
    {
        var license = CurrentLicense;
        // The comparison is strict: with ExpiresAt 1000, Now 999 passes but Now 1000 fails.
        bool active = license != null && license.ExpiresAt > Now();
        if (active)
        {
            string status = license!.Status;
            active = status == StringTable.GetText57() || status == StringTable.GetText58() || status == StringTable.GetText59();
        }
        return active;
    }

    // Active: shows days remaining, plan or lifetime. Not active: shows why.
    public string DescribeStatus()
    {
        var license = CurrentLicense;
        if (license == null)
            return StringTable.GetText61();

        string status = license.Status;
        if (status == StringTable.GetText57())
        {
            if (!HasActiveLicense())
                return StringTable.GetText62();
            // DaysLeft is the count signed into the token at issue time, not recomputed from
            // ExpiresAt, so it only changes after a new token is applied.
            int daysLeft = license.DaysLeft;
            return $"{StringTable.GetText63()}{daysLeft}{StringTable.GetText64()}{(daysLeft == 1 ? StringTable.GetText66() : StringTable.GetText65())}{StringTable.GetText67()}";
        }
        if (status == StringTable.GetText58())
            return StringTable.GetText68() + license.Plan + StringTable.GetText69() + license.Email;
        if (status == StringTable.GetText59())
            return $"{StringTable.GetText70()}{license.DaysLeft}{StringTable.GetText71()}";
        if (status == StringTable.GetText60())
            return StringTable.GetText72();
        return HasActiveLicense() ? CurrentLicense!.Status : StringTable.GetText73();
    }

    // Stable per install, sent as the machine id; the raw GUID is never sent.
    private static string ComputeMachineId()
    {
        string? machineGuid = null;
        try
        {
            // Reads the 64-bit registry view explicitly so a 32-bit process finds the same value;
            // any failure, including a missing key, falls back to the machine name below.
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(StringTable.GetText74());
            machineGuid = key?.GetValue(StringTable.GetText75()) as string;
        }
        catch { }

        // SHA-256 of salt plus registry value (or machine name), hex-encoded in lowercase, gives
        // 64 characters; the log line in ActivateWithKey relies on that length when it takes the
        // first 8.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(MachineIdSalt + (machineGuid ?? Environment.MachineName)))).ToLowerInvariant();
    }

    // Returns null on success, or a human-readable error.
    public Task<string?> ActivateLicense(string email) =>
        PostJsonAsync(StringTable.GetText76(), new { email, machineId = MachineId, Version = AppVersion, source = StringTable.GetText77(), machineName = Environment.MachineName })
            .ContinueWith(task => task.Result.Error);

    // Returns null on success, or a human-readable error.
    public async Task<string?> ActivateWithKey(string key, string email)
    {
        // The reply counts only if it carries a token field that ApplyToken verifies and finds
        // bound to this machine.
        var response = await PostJsonAsync(StringTable.GetText227(), new { code = key, email, deviceFingerprint = MachineId, Version = AppVersion, source = StringTable.GetText77(), machineName = Environment.MachineName });
        if (response.Body is JsonElement body && body.TryGetProperty(StringTable.GetText225(), out var token)
            && ApplyToken(token.GetString() ?? StringTable.GetText66()))
        {
            OfficeTabs.Core.Log.Write($"{StringTable.GetText228()}{MaskKey(key)}{StringTable.GetText229()}{Environment.MachineName}{StringTable.GetText230()}{MachineId.Substring(0, 8)}{StringTable.GetText231()}");
            return null;
        }
        // A successful HTTP reply without a usable token has no Error, so the string-table
        // fallback is returned rather than null, which callers would read as success.
        return response.Error ?? StringTable.GetText232();
    }

    /// <summary>
    /// Keeps the last four characters, e.g. "abcd1234" becomes "****1234"; null, empty or keys of
    /// four characters or fewer become just the mask.
    /// </summary>
    private static string MaskKey(string? key) =>
        string.IsNullOrEmpty(key) || key.Length <= 4 ? "****" : "****" + key[^4..];

    // Re-checks the license with the server and applies the new signed token. Skips when the
    // last check is still fresh (unless forced), so it's cheap to call at startup.
    public async Task<bool> RevalidateAsync(bool force = false)
    {
        var license = CurrentLicense;
        if (license == null)
            return false;
        // Example: LastCheck one hour ago gives 3600 < 21600, so this returns true without a
        // request.
        if (!force && Now() - license.LastCheck < RecheckIntervalSeconds)
            return true; // checked recently; no need to hit the network
        // LastCheck only advances inside ApplyToken, so every failed attempt below keeps the old
        // timestamp and the next unforced call goes to the network again.
        var response = await PostJsonAsync(StringTable.GetText224(), new { email = license.Email, deviceFingerprint = MachineId, Version = AppVersion });
        if (response.Body is JsonElement body && body.TryGetProperty(StringTable.GetText225(), out var token))
        {
            // A token that fails verification returns false but leaves the cached license in
            // place.
            return ApplyToken(token.GetString() ?? StringTable.GetText66());
        }
        // A 401 (no valid token / unknown account) is authoritative: drop the stale
        // cached active state so it can't keep showing as licensed. Network errors
        // (status 0) leave it untouched.
        if (response.StatusCode == 401)
        {
            ClearLicense();
            return false;
        }
        // Other server errors and transport faults (status 0) only log and keep the cached
        // license.
        OfficeTabs.Core.Log.Write(StringTable.GetText226() + response.Error);
        return false;
    }

    public void ClearLicense()
    {
        CurrentLicense = null;
        // Deletion failures are ignored; the in-memory license is already null, so this session
        // reports no license either way.
        try { File.Delete(_licensePath); }
        catch { }
        _handlers?.Invoke();
    }

    private void LoadLicense()
    {
        try
        {
            if (!File.Exists(_licensePath))
                return;

            var stored = JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(_licensePath));
            if (stored == null)
                return;

            // Only Token and LastCheck are taken from the file; every other field is refilled from
            // the verified claims, and a token that fails verification or names another machine
            // leaves CurrentLicense null.
            var claims = VerifyToken(stored.Token);
            if (claims == null || claims.MachineId != MachineId)
                return;

            CurrentLicense = new LicenseState
            {
                Token = stored.Token,
                Email = claims.Email,
                Status = claims.Status,
                Plan = claims.Plan,
                ExpiresAt = claims.ExpiresAt,
                IssuedAt = claims.IssuedAt,
                DaysLeft = claims.DaysLeft,
                LastCheck = stored.LastCheck,
            };
        }
        catch (Exception ex)
        {
            // Unreadable or malformed cache files are logged and treated as no license.
            OfficeTabs.Core.Log.Write(StringTable.GetText78() + ex.Message);
        }
    }

    // Returns false when the token is invalid or bound to another machine (saves nothing).
    private bool ApplyToken(string token)
    {
        var claims = VerifyToken(token);
        if (claims == null || claims.MachineId != MachineId)
        {
            OfficeTabs.Core.Log.Write(StringTable.GetText79());
            return false;
        }

        // LastCheck is stamped now, which restarts the re-check window in RevalidateAsync.
        CurrentLicense = new LicenseState
        {
            Token = token,
            Email = claims.Email,
            Status = claims.Status,
            Plan = claims.Plan,
            ExpiresAt = claims.ExpiresAt,
            IssuedAt = claims.IssuedAt,
            DaysLeft = claims.DaysLeft,
            LastCheck = Now(),
        };
        try
        {
            // The directory may not exist yet; a write failure is only logged, so the license
            // still applies for this session and true is returned.
            Directory.CreateDirectory(Path.GetDirectoryName(_licensePath)!);
            File.WriteAllText(_licensePath, JsonSerializer.Serialize(CurrentLicense));
        }
        catch (Exception ex)
        {
            OfficeTabs.Core.Log.Write(StringTable.GetText80() + ex.Message);
        }
        _handlers?.Invoke();
        return true;
    }

    private static LicenseClaims? VerifyToken(string token)
    {
        // Expected form is payload.signature, both base64url; any other number of dot-separated
        // parts, such as three, is rejected.
        var parts = token.Split('.');
        if (parts.Length != 2)
            return null;

        try
        {
            var payload = DecodeBase64Url(parts[0]);
            var signature = DecodeBase64Url(parts[1]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicKeyPem);
            // The signature is checked over the raw payload bytes before they are parsed, so only
            // signed content reaches the deserializer.
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
                return null;
            return JsonSerializer.Deserialize<LicenseClaims>(payload);
        }
        catch
        {
            // Bad base64, a key import failure or bad JSON all end here as null, which callers
            // treat like a failed signature.
            return null;
        }
    }

    // Base64url -> bytes without the Microsoft.IdentityModel Base64UrlEncoder package.
    private static byte[] DecodeBase64Url(string value)
    {
        // Maps the URL-safe alphabet back to standard base64, then appends the string-table text
        // until the length is a multiple of four, because Convert.FromBase64String needs whole
        // four-character groups.
        value = value.Replace('-', '+').Replace('_', '/');
        while (value.Length % 4 != 0)
            value += StringTable.GetText81();
        return Convert.FromBase64String(value);
    }

    private static async Task<ServerResponse> PostJsonAsync(string path, object payload)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(BaseUrl + path, payload);
            var text = await response.Content.ReadAsStringAsync();
            // Defensive parse: a non-JSON body (proxy/maintenance HTML) must not
            // throw past this boundary.
            JsonElement? body = default;
            // Clone copies the root element so it stays usable after this parse.
            try { body = JsonDocument.Parse(text).RootElement.Clone(); } catch { }
            string? error = null;
            if (!response.IsSuccessStatusCode)
            {
                // Example: a 503 reply with no message property yields the string-table prefix
                // followed by 503.
                error = body is JsonElement element && element.TryGetProperty(StringTable.GetText222(), out var message)
                    ? message.GetString()
                    : $"{StringTable.GetText223()}{(int)response.StatusCode}";
            }
            // A 2xx reply has a null error even when the body is not JSON; callers then find no
            // token in Body.
            return new ServerResponse(body, error, (int)response.StatusCode);
        }
        catch (Exception ex)
        {
            // Transport fault must not escape: callers always get a response with the error text.
            return new ServerResponse(null, ex.Message, 0);
        }
    }

    /// <summary>
    /// The environment variable, when set, overrides the built-in server address.
    /// </summary>
    public static readonly string BaseUrl = Environment.GetEnvironmentVariable(StringTable.GetText82()) ?? StringTable.GetText9();
    /// <summary>
    /// Declared after BaseUrl because static field initializers run top to bottom.
    /// </summary>
    public static readonly string ActivationUrl = BaseUrl + StringTable.GetText83();
    private static readonly string PublicKeyPem = StringTable.GetText84();
    private static readonly string MachineIdSalt = StringTable.GetText85();
    /// <summary>
    /// One client for every request; a timeout after 20 seconds throws, and PostJsonAsync turns it
    /// into status 0.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    public static readonly string AppVersion = typeof(LicenseManager).Assembly.GetName().Version?.ToString(3) ?? StringTable.GetText86();
    /// <summary>
    /// Computed once per process; it must stay after MachineIdSalt, since ComputeMachineId reads
    /// the salt and static initializers run in textual order.
    /// </summary>
    public static readonly string MachineId = ComputeMachineId();

    // Cached license, restored at startup; the token is re-verified on load.
    public sealed class LicenseState
    {
        /// <summary>
        /// These JSON names define the cache file format; on reload only Token and LastCheck are
        /// kept from it.
        /// </summary>
        [JsonPropertyName("token")] public string Token { get; set; } = StringTable.GetText66();
        [JsonPropertyName("email")] public string Email { get; set; } = StringTable.GetText66();
        [JsonPropertyName("status")] public string Status { get; set; } = StringTable.GetText66();
        [JsonPropertyName("plan")] public string? Plan { get; set; }
        [JsonPropertyName("expiresAt")] public double ExpiresAt { get; set; }
        [JsonPropertyName("issuedAt")] public double IssuedAt { get; set; }
        [JsonPropertyName("daysLeft")] public int DaysLeft { get; set; }
        [JsonPropertyName("lastCheck")] public double LastCheck { get; set; }
    }

    // Facts signed into the token; deserialized only after the signature is verified.
    private sealed class LicenseClaims
    {
        [JsonPropertyName("email")] public string Email { get; set; } = StringTable.GetText66();
        /// <summary>
        /// LoadLicense and ApplyToken both compare this with the local MachineId and reject the
        /// token on mismatch.
        /// </summary>
        [JsonPropertyName("machineId")] public string MachineId { get; set; } = StringTable.GetText66();
        [JsonPropertyName("status")] public string Status { get; set; } = StringTable.GetText66();
        [JsonPropertyName("plan")] public string? Plan { get; set; }
        [JsonPropertyName("expiresAt")] public double ExpiresAt { get; set; }
        [JsonPropertyName("issuedAt")] public double IssuedAt { get; set; }
        [JsonPropertyName("daysLeft")] public int DaysLeft { get; set; }
    }

    /// <summary>
    /// Body is null for transport faults and non-JSON replies; StatusCode is 0 only when no HTTP
    /// response arrived.
    /// </summary>
    private readonly record struct ServerResponse(JsonElement? Body, string? Error, int StatusCode);
}
