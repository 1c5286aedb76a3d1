// Stand-in for the app's mobile API server: the in-memory store, loaded from seed.json with today's dates.
using System.Globalization;
using System.Text.Json.Nodes;

namespace MobileApi;

/// <summary>
/// Records are JSON objects keyed by the app's property names, in named lists (Drivers, Manifests,
/// Stops, ExceptionCodes, Settings, Terminals, FreightIssueStatuses, FreightIssues, Messages,
/// ActivityLogs, Gps) plus the ApkInfo object. Items live in their stop's ItemDetail, scans in
/// their item's ItemScanEvent. Callers that touch records directly lock the store.
/// </summary>
public sealed class MobileApiStore(string seedPath)
{
    private readonly Dictionary<int, long> _stopChanged = new();
    private readonly Dictionary<string, long> _lastFetch = new(StringComparer.OrdinalIgnoreCase);
    private long _tick;
    private int _nextId;

    public JsonObject Data { get; private set; } = new();

    /// <summary>
    /// Loads the seed again: a string value "@HH:mm" becomes that time today (device-local ISO).
    /// Forgets changes, new records and the drivers' last stop fetches.
    /// </summary>
    public void Reload()
    {
        lock (this)
        {
            Data = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
            Stamp(Data);
            _stopChanged.Clear();
            _lastFetch.Clear();
            _nextId = 10000;
        }
    }

    public JsonArray this[string list] => Data[list]!.AsArray();

    public IEnumerable<JsonObject> All(string list) => this[list].Select(n => n!.AsObject());

    public JsonObject? Find(string list, int id) => All(list).FirstOrDefault(o => Int(o["Id"]) == id);

    /// <summary>A copy of a stored record, or null.</summary>
    public JsonObject? Get(string list, int id)
    {
        lock (this) return Find(list, id)?.DeepClone().AsObject();
    }

    /// <summary>Stores a copy of the record with a new Id and returns a copy of what was stored.</summary>
    public JsonObject Add(string list, JsonObject record)
    {
        lock (this)
        {
            var stored = New(record);
            this[list].Add(stored);
            if (list == "Stops") Touch(Int(stored["Id"])!.Value);
            return stored.DeepClone().AsObject();
        }
    }

    /// <summary>Changes a stored record in place (a stop counts as modified).</summary>
    public void Update(string list, int id, Action<JsonObject> change)
    {
        lock (this)
        {
            change(Find(list, id) ?? throw new KeyNotFoundException($"{list} {id}"));
            if (list == "Stops") Touch(id);
        }
    }

    public JsonObject ApkInfo
    {
        get { lock (this) return Data["ApkInfo"]!.DeepClone().AsObject(); }
        set { lock (this) Data["ApkInfo"] = value.DeepClone(); }
    }

    public JsonObject? Driver(string? number, string? password) => All("Drivers").FirstOrDefault(d =>
        string.Equals(Str(d["DriverNumber"]), number, StringComparison.OrdinalIgnoreCase) && Str(d["Password"]) == password && password != null);

    public IEnumerable<JsonObject> Items(JsonObject stop) => Arr(stop, "ItemDetail").Select(n => n!.AsObject());

    public JsonObject? FindItem(int id) => All("Stops").SelectMany(Items).FirstOrDefault(i => Int(i["Id"]) == id);

    public void Touch(int stopId) => _stopChanged[stopId] = ++_tick;

    /// <summary>
    /// The driver's stops of the day, on the manifest asked for; with modifiedOnly, only those
    /// changed since the driver's previous fetch (all of them on a first fetch).
    /// </summary>
    public List<JsonObject> Stops(string? driver, DateTime? day, int? manifestId, string? manifestNumber, bool modifiedOnly)
    {
        var since = _lastFetch.TryGetValue(driver ?? "", out var last) ? last : -1;
        _lastFetch[driver ?? ""] = ++_tick;
        var manifestOfId = manifestId is int mid ? Str(Find("Manifests", mid)?["ManifestNumber"]) ?? "" : null;
        return All("Stops").Where(s => string.Equals(Str(s["DriverNumber"]), driver, StringComparison.OrdinalIgnoreCase)
            && Day(s["ShipDate"]) == day
            && (manifestOfId == null || Str(s["Manifest"]) == manifestOfId)
            && (string.IsNullOrEmpty(manifestNumber) || Str(s["Manifest"]) == manifestNumber)
            && (!modifiedOnly || _stopChanged.GetValueOrDefault(Int(s["Id"]) ?? 0) > since)).ToList();
    }

    /// <summary>A copy of the record without null values, with a new Id and RecordCreated if it has none.</summary>
    public JsonObject New(JsonNode? record)
    {
        var o = record?.DeepClone() as JsonObject ?? new JsonObject();
        foreach (var key in o.Where(p => p.Value == null).Select(p => p.Key).ToList()) o.Remove(key);
        o["Id"] = NextId();
        o["RecordCreated"] ??= Now();
        return o;
    }

    public int NextId() => ++_nextId;

    /// <summary>Copies the body's non-null values (all, or only the given keys) into the record; the Id stays.</summary>
    public static void Merge(JsonObject into, JsonNode? from, params string[] only)
    {
        if (from is not JsonObject body) return;
        foreach (var (key, value) in body)
            if (value != null && key != "Id" && (only.Length == 0 || only.Contains(key))) into[key] = value.DeepClone();
    }

    public static JsonArray Arr(JsonObject o, string key) => o[key] as JsonArray ?? (JsonArray)(o[key] = new JsonArray());

    public static int? Int(JsonNode? n) => int.TryParse(n?.ToString(), CultureInfo.InvariantCulture, out var i) ? i : null;

    public static string? Str(JsonNode? n) => n?.ToString();

    public static DateTime? Day(JsonNode? n) => DateTime.TryParse(n?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d.Date : null;

    public static string Now() => DateTime.Now.ToString("s");

    private static void Stamp(JsonNode? node)
    {
        if (node is JsonArray a) foreach (var n in a) Stamp(n);
        if (node is not JsonObject o) return;
        foreach (var key in o.Select(p => p.Key).ToList())
            if (o[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.StartsWith('@'))
                o[key] = DateTime.Today.Add(TimeSpan.Parse(s[1..], CultureInfo.InvariantCulture)).ToString("s");
            else Stamp(o[key]);
    }
}
