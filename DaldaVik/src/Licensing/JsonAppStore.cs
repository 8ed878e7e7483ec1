/*
 * Persists the settings file, a license record signed with the machine-derived key and a trial
 * watermark signed with the trial key, all as JSON under one root directory. Both trial entry
 * points run MergeUnlocked inside WithLock, so reading every copy, merging them and writing the
 * result back happen while the trial's lock file is held. The merge takes the earliest start, the
 * union of output paths, the highest baseline and the latest last-seen, and rewrites every copy
 * when one is missing or differs. License and settings writes go through WriteAtomic, and
 * signatures are computed over pipe-joined payload strings built identically on write and on read.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using DaldaVik.Conversion;
using DaldaVik.Settings;

namespace DaldaVik.Licensing;

/// <summary>File-backed store for the settings file, the license record and the trial watermark.
/// Each record is signed with a key derived from the machine id, so a hand-edited record is
/// rejected. The trial watermark can also be written to a mirror and to a second marker signed
/// with a separate trial key; all readable copies are merged on every read.</summary>
public sealed class JsonAppStore
{
    /// <summary>
    /// Shared by every read and write, so property names are camelCase on disk, are matched
    /// case-insensitively on read, and enums are written as camelCase strings while integer enum
    /// values in older files still load.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    private readonly string _root;
    private readonly string _machineKey;
    private readonly string _trialKey;
    private readonly ITrialMirror? _mirror;
    private readonly ITrialMirror? _marker;
    private readonly IDataProtector _protector;

    public string Root => _root;
    public string SettingsPath => Path.Combine(_root, "settings.json");
    public string LicensePath => Path.Combine(_root, "license.json");
    public string TrialPath => Path.Combine(_root, "trial.json");

    /// <param name="marker">An optional second trial watermark, written alongside the mirror.</param>
    public JsonAppStore(string root, string machineId, ITrialMirror? mirror = null,
        IDataProtector? protector = null, string? trialKey = null, ITrialMirror? marker = null)
    {
        _root = root;
        _machineKey = RecordSigner.KeyFor(machineId);
        // A blank or missing trial key falls back to the machine key, so trial records and the
        // license are then signed with the same key.
        _trialKey = string.IsNullOrWhiteSpace(trialKey) ? _machineKey : trialKey;
        _mirror = mirror;
        _marker = marker;
        _protector = protector ?? new PlainProtector();
        Directory.CreateDirectory(root);
    }

    /// <summary>The per-install id every record is signed against. Stored as a plain file rather than
    /// derived from hardware; a random value is created on first use.</summary>
    public static string LoadOrCreateMachineId(string root)
    {
        // The id file is written as-is and every signing key is derived from it. Replacing or
        // regenerating it changes the machine key, so records signed under the previous id stop
        // matching it.
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "machine.id");
        if (File.Exists(path))
        {
            var existing = File.ReadAllText(path).Trim();
            // A file that is empty or holds fewer than 16 characters after trimming is treated as
            // unusable and overwritten below with a fresh 32-character hex GUID.
            if (existing.Length >= 16) return existing;
        }
        var fresh = Guid.NewGuid().ToString("N");
        File.WriteAllText(path, fresh);
        return fresh;
    }

    public AppSettings LoadSettings()
    {
        // A missing file and malformed JSON both yield normalized defaults; other I/O failures
        // still reach the caller.
        if (!File.Exists(SettingsPath)) return new AppSettings().Normalized();
        try
        {
            var json = File.ReadAllText(SettingsPath);
            return ReadSettings(json);
        }
        catch (JsonException) { return new AppSettings().Normalized(); }
    }

    public static AppSettings ReadSettings(string json)
    {
        // A JSON literal null deserializes to null, so defaults are used in its place.
        var settings = JsonSerializer.Deserialize<AppSettings>(json, Options) ?? new AppSettings();
        var hasModeProperty = false;
        var hasLegacyToggle = false;
        try
        {
            // The document is parsed a second time only to learn which keys were literally
            // present. Default values on the deserialized object can't tell an absent key from one
            // set to its default, and ApplyLoadedJson is given both flags.
            using var doc = JsonDocument.Parse(json);
            hasModeProperty = HasProperty(doc.RootElement, "subfolderMode");
            hasLegacyToggle = HasProperty(doc.RootElement, "useConvertedSubfolder");
        }
        catch (JsonException)
        {
        }
        return settings.ApplyLoadedJson(hasModeProperty, hasLegacyToggle);
    }

    private static bool HasProperty(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object) return false;
        foreach (var property in root.EnumerateObject())
        {
            // Case-insensitive to match PropertyNameCaseInsensitive, so a key the deserializer
            // accepted is also reported as present here.
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    public void SaveSettings(AppSettings settings)
    {
        settings.Normalized();
        WriteAtomic(SettingsPath, JsonSerializer.Serialize(settings, Options));
    }

    /// <summary>
    /// Merging may itself write: with no readable copy it starts a new trial at now, and otherwise
    /// it rewrites stale or missing copies.
    /// </summary>
    public TrialRecord LoadOrCreateTrial(DateTimeOffset now) => WithLock(TrialPath, () => MergeUnlocked(now));

    public TrialRecord RecordOutput(string outputPath)
    {
        // Normalized before comparison so relative and absolute spellings of one file count as a
        // single output.
        var full = Path.GetFullPath(outputPath);
        return WithLock(TrialPath, () =>
        {
            var current = MergeUnlocked(DateTimeOffset.UtcNow);
            // A tampered trial is reported as invalid and nothing is written, so the bad copies
            // stay on disk.
            if (!current.SignatureValid) return TrialRecord.Invalid();
            // A path already recorded, compared case-insensitively, returns the merged record
            // without adding a second count.
            if (current.Outputs.Any(path => path.Equals(full, StringComparison.OrdinalIgnoreCase))) return current;
            var merged = current.Outputs.Append(full).ToList();
            // The last-seen watermark is kept rather than advanced to now, except when it was
            // never set.
            return PersistTrial(current.StartedAt, current.Baseline, merged,
                current.LastSeen == default ? DateTimeOffset.UtcNow : current.LastSeen);
        });
    }

    private TrialRecord MergeUnlocked(DateTimeOffset now)
    {
        // The main file is always a candidate; the mirror and marker are added only when supplied.
        // A null entry means that copy is absent or unreadable, which later forces a rewrite.
        var candidates = new List<ParsedTrial?> { TryReadTrial(ReadFile(TrialPath)) };
        if (_mirror is not null) candidates.Add(TryReadMirror(_mirror));
        if (_marker is not null) candidates.Add(TryReadMirror(_marker));
        // Only null entries are dropped here. Unparseable JSON comes back from TryReadTrial as an
        // invalid ParsedTrial, not null, so a corrupted copy still counts as tampered.
        var readable = candidates.Where(c => c is not null).Cast<ParsedTrial>().ToList();
        // Any tampered copy invalidates the trial; missing copies are rewritten from the merged record.
        if (readable.Any(c => !c.SignatureValid)) return TrialRecord.Invalid();
        // No readable copy anywhere starts a fresh trial at now with a zero baseline and no
        // outputs, and writes it to every store.
        if (readable.Count == 0) return PersistTrial(now, 0, [], now);
        var started = readable.Min(c => c.StartedAt);
        var outputs = readable.SelectMany(c => c.Outputs).ToList();
        // Union against an empty list only canonicalizes: full paths, case-insensitive
        // de-duplication and ordinal-ignore-case sorting, the same form PersistTrial writes, so
        // Same can compare lists element by element.
        outputs = Union(outputs, []);
        var baseline = readable.Max(c => c.Baseline);
        var lifetimeConversions = readable.Max(c => c.Baseline + c.Outputs.Count);
        var conversions = baseline + outputs.Count;
        // Raises the baseline so the merged total is never below the total any single copy
        // recorded.
        if (conversions < lifetimeConversions) baseline += lifetimeConversions - conversions;
        var observedSeen = readable.Select(c => c.LastSeen).Where(seen => seen != default).DefaultIfEmpty(started).Max();
        // "now" only moves the watermark forward, and only when it is no more than a day behind it.
        var lastSeen = now >= observedSeen.AddDays(-1) && now > observedSeen ? now : observedSeen;
        var merged = new ParsedTrial(started, baseline, outputs, true, lastSeen);
        // A write happens only when a copy is missing or differs from the merged record. When all
        // copies already agree, the merged record is returned without touching disk.
        return candidates.Any(item => item is null) || readable.Any(item => !Same(item, merged))
            ? PersistTrial(started, baseline, outputs, lastSeen)
            : merged.ToRecord();
    }

    private static string? ReadFile(string path)
    {
        // Only IOException is swallowed; other failures, such as denied access, propagate to the
        // caller.
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (IOException) { return null; }
    }

    // A mirror that can't be read is treated as absent rather than failing the whole trial.
    private ParsedTrial? TryReadMirror(ITrialMirror mirror)
    {
        try { return TryReadTrial(mirror.Read()); }
        catch (IOException) { return null; }
    }

    public StoredLicense? LoadLicense()
    {
        // Returns null for every failure: missing file, bad JSON, a key that can't be unprotected,
        // a signature mismatch or an unparseable activation time. Callers therefore can't tell a
        // missing license from a rejected one.
        if (!File.Exists(LicensePath)) return null;
        try
        {
            var dto = JsonSerializer.Deserialize<LicenseDto>(File.ReadAllText(LicensePath), Options);
            if (dto is null) return null;
            string key;
            try { key = _protector.Unprotect(dto.LicenseKey); }
            catch (Exception) { return null; }
            // The id is part of what's signed, so it can't be edited independently of the key.
            var payload = LicensePayload(dto.Provider, key, dto.InstanceId, dto.ActivatedAt,
                dto.LastValidatedAt, dto.ProductId);
            // Only the machine key is tried here, never the trial key. The customer and
            // product-name fields aren't part of the payload, so they aren't covered by the
            // signature.
            if (!RecordSigner.Matches(_machineKey, payload, dto.Signature)) return null;
            if (!DateTimeOffset.TryParse(dto.ActivatedAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var activatedAt)) return null;
            // The result is ignored on purpose: an unparseable or empty validation time leaves the
            // default value, which is replaced with the activation time below.
            DateTimeOffset.TryParse(dto.LastValidatedAt, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var validatedAt);
            return new StoredLicense
            {
                Provider = dto.Provider,
                LicenseKey = key,
                InstanceId = dto.InstanceId,
                CustomerEmail = dto.CustomerEmail,
                CustomerName = dto.CustomerName,
                ProductName = dto.ProductName,
                ProductId = dto.ProductId,
                ActivatedAt = activatedAt,
                LastValidatedAt = validatedAt == default ? activatedAt : validatedAt,
                SignatureValid = true,
            };
        }
        catch (JsonException) { return null; }
    }

    public void SaveLicense(StoredLicense license)
    {
        // The timestamps are turned into strings once, and the same strings are both stored and
        // signed. LoadLicense rebuilds the payload from the stored strings, so any difference
        // between the two would break verification.
        var activatedAt = RecordSigner.Timestamp(license.ActivatedAt);
        var validatedAt = RecordSigner.Timestamp(license.LastValidatedAt);
        var dto = new LicenseDto
        {
            Provider = license.Provider,
            LicenseKey = _protector.Protect(license.LicenseKey),
            InstanceId = license.InstanceId,
            CustomerEmail = license.CustomerEmail,
            CustomerName = license.CustomerName,
            ProductName = license.ProductName,
            ProductId = license.ProductId,
            ActivatedAt = activatedAt,
            LastValidatedAt = validatedAt,
            Signature = RecordSigner.Sign(_machineKey, LicensePayload(license.Provider, license.LicenseKey,
                license.InstanceId, activatedAt, validatedAt, license.ProductId)),
        };
        WriteAtomic(LicensePath, JsonSerializer.Serialize(dto, Options));
    }

    public void TouchLicense(DateTimeOffset when)
    {
        // Only a license that loads and verifies is refreshed. A missing or rejected record is
        // left untouched rather than replaced.
        var existing = LoadLicense();
        if (existing is null) return;
        SaveLicense(new StoredLicense
        {
            Provider = existing.Provider,
            LicenseKey = existing.LicenseKey,
            InstanceId = existing.InstanceId,
            CustomerEmail = existing.CustomerEmail,
            CustomerName = existing.CustomerName,
            ProductName = existing.ProductName,
            ProductId = existing.ProductId,
            ActivatedAt = existing.ActivatedAt,
            LastValidatedAt = when,
            SignatureValid = true,
        });
    }

    public void ClearLicense()
    {
        // Removes only the license; the trial files, mirror and marker stay as they are.
        if (File.Exists(LicensePath)) File.Delete(LicensePath);
    }

    /// <summary>Writes one signed record into every trial store without re-reading them first. A failure
    /// on the main record reaches the caller; a failure on a mirror or the marker is ignored.</summary>
    private TrialRecord PersistTrial(DateTimeOffset started, int baseline, IReadOnlyList<string> outputs,
        DateTimeOffset lastSeen)
    {
        // Like SaveLicense, these strings are what gets both stored and signed.
        var startedAt = RecordSigner.Timestamp(started);
        var seenAt = RecordSigner.Timestamp(lastSeen);
        // Canonicalized in the same way TryReadTrial does before it checks a signature, so a
        // record written here verifies when read back.
        var materialized = outputs.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
        var json = JsonSerializer.Serialize(new TrialDto
        {
            StartedAt = startedAt,
            Baseline = baseline,
            Outputs = materialized,
            Conversions = baseline + materialized.Count,
            LastSeen = seenAt,
            Signature = RecordSigner.Sign(_trialKey, TrialPayload(startedAt, baseline, materialized, seenAt)),
        }, Options);
        WriteAtomic(TrialPath, json);
        try { _mirror?.Write(json); } catch (Exception) { }
        try { _marker?.Write(json); } catch (Exception) { }
        return new TrialRecord { StartedAt = started.ToUniversalTime(), Baseline = baseline,
            Outputs = materialized, LastSeen = lastSeen.ToUniversalTime(), SignatureValid = true };
    }

    /// <summary>Covered by the same signature as the rest of the record, so editing any of them in the
    /// file leaves the whole record invalid rather than backing out part of it.</summary>
    private static string TrialPayload(string stamp, int baseline, IReadOnlyList<string> outputs,
        string? lastSeen = null) => lastSeen is null
        ? $"{stamp}|{baseline.ToString(CultureInfo.InvariantCulture)}|{string.Join("|", outputs)}"
        : $"{stamp}|{baseline.ToString(CultureInfo.InvariantCulture)}|{string.Join("|", outputs)}|{lastSeen}";

    /// <summary>Machine-keyed records predate the separate trial key. Accepting either key on read
    /// keeps existing records valid; once the record is rewritten it uses the trial key.</summary>
    private bool Signed(string payload, string signature) =>
        RecordSigner.Matches(_trialKey, payload, signature) ||
        RecordSigner.Matches(_machineKey, payload, signature);

    private static List<string> Union(IReadOnlyList<string> left, IReadOnlyList<string> right) =>
        left.Concat(right).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();

    private static bool Same(ParsedTrial left, ParsedTrial right) =>
        left.StartedAt == right.StartedAt && left.Baseline == right.Baseline && left.LastSeen == right.LastSeen &&
        left.Outputs.Count == right.Outputs.Count && left.Outputs.Zip(right.Outputs)
            .All(pair => pair.First.Equals(pair.Second, StringComparison.OrdinalIgnoreCase));
    private ParsedTrial? TryReadTrial(string? json)
    {
        // Empty or whitespace content means the copy is absent, not tampered.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var dto = JsonSerializer.Deserialize<TrialDto>(json, Options);
            if (dto is null || string.IsNullOrWhiteSpace(dto.StartedAt))
                return ParsedTrial.Invalid();
            if (!DateTimeOffset.TryParse(dto.StartedAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var startedAt))
                return ParsedTrial.Invalid();
            DateTimeOffset.TryParse(dto.LastSeen, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var lastSeen);
            // An older record without an output list was signed over its start time and total
            // count only. Its count becomes the baseline, with no outputs.
            if (dto.Outputs is null)
            {
                var legacyPayload = dto.StartedAt + "|" + dto.Conversions.ToString(CultureInfo.InvariantCulture);
                return new ParsedTrial(startedAt, dto.Conversions, [],
                    Signed(legacyPayload, dto.Signature), lastSeen);
            }
            var outputs = dto.Outputs.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
            var unsigned = TrialPayload(dto.StartedAt, dto.Baseline, outputs);
            var signed = string.IsNullOrWhiteSpace(dto.LastSeen) ? unsigned : TrialPayload(dto.StartedAt, dto.Baseline, outputs, dto.LastSeen);
            // A record is accepted whether or not its signature covers last-seen, so records
            // written before that field existed still verify.
            var ok = Signed(signed, dto.Signature) || Signed(unsigned, dto.Signature);
            return new ParsedTrial(startedAt, dto.Baseline, outputs, ok, lastSeen);
        }
        catch (JsonException) { return ParsedTrial.Invalid(); }
    }

    private sealed class TrialDto
    {
        public string StartedAt { get; set; } = "";
        public int Baseline { get; set; }
        public List<string>? Outputs { get; set; }
        public int Conversions { get; set; }
        public string LastSeen { get; set; } = "";
        public string Signature { get; set; } = "";
    }

    private sealed class LicenseDto
    {
        public string Provider { get; set; } = "";
        public string LicenseKey { get; set; } = "";
        public string? InstanceId { get; set; }
        public string? CustomerEmail { get; set; }
        public string? CustomerName { get; set; }
        public string? ProductName { get; set; }
        public int? ProductId { get; set; }
        public string ActivatedAt { get; set; } = "";
        public string LastValidatedAt { get; set; } = "";
        public string Signature { get; set; } = "";
    }

    private sealed record ParsedTrial(DateTimeOffset StartedAt, int Baseline, IReadOnlyList<string> Outputs,
        bool SignatureValid, DateTimeOffset LastSeen)
    {
        /// <summary>
        /// Its false signature flag makes MergeUnlocked reject the whole trial.
        /// </summary>
        public static ParsedTrial Invalid() => new(default, 0, [], false, default);

        public TrialRecord ToRecord() => new()
        {
            StartedAt = StartedAt,
            Baseline = Baseline,
            Outputs = Outputs,
            LastSeen = LastSeen,
            SignatureValid = SignatureValid,
        };
    }

    private static string LicensePayload(string provider, string key, string? instanceId,
        string activatedAt, string lastValidatedAt, int? productId) =>
        string.Join('|', provider, key, instanceId ?? "", activatedAt, lastValidatedAt, productId?.ToString(CultureInfo.InvariantCulture) ?? "");

    private static void WriteAtomic(string path, string contents)
    {
        // A temp file renamed into place can't be seen half-written, which is what would otherwise let
        // a crash during save leave a truncated licence or trial watermark instead of the old one.
        var temp = path + ".tmp";
        File.WriteAllText(temp, contents);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Holds an exclusive open of "&lt;path&gt;.lock" for the whole action, so another caller
    /// trying to open it gets an IOException. The lock file itself is left behind afterwards.
    /// </summary>
    public static T WithLock<T>(string path, Func<T> action)
    {
        var lockPath = path + ".lock";
        // Up to 30 attempts with 40 ms between them, about 1.16 s in all. An IOException thrown by
        // the action is caught the same way and the action is retried. On the final attempt the
        // exception propagates.
        for (var attempt = 0; attempt < 30; attempt++)
        {
            try
            {
                using var stream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return action();
            }
            catch (IOException) when (attempt < 29) { Thread.Sleep(40); }
        }
        throw new IOException($"Couldn't lock {path}");
    }
}
