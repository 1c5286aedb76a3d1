// Stand-in for the app's mobile API server: the endpoints of JOBS-AND-API.md §4.2 and the APK update files.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static MobileApi.MobileApiStore;

namespace MobileApi;

public static class MobileApiServer
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };
    private static readonly string[] Public = ["/api/settings", "/api/exceptioncodes", "/api/drivers/authenticate"];

    /// <summary>The fields the app's stop PATCH carries (StopService.UpdateStop); its other values are defaults.</summary>
    private static readonly string[] StopPatch = ["ActualDelPcs", "ExpItemNotReceived", "ExpCustRejDamage", "ExpCustRejOther",
        "ExpDrvLostTransit", "ActualDelPallets", "Status", "RecievedBy", "DeliveryNotes", "ActualDeliveryDatetime", "DeliveryGeoLAt",
        "DeliveryGeoLong", "ArriveTime", "DepartTime", "ShipmentDescription", "ShipmentNotes", "DeliverySyncDate", "ExceptionCode",
        "IsPickup", "ActualPuPallets", "ActualPuPcs", "ProLabelNumber", "BolVerified", "PickupReceivedBy", "PickupNotes",
        "PickupArriveTime", "PickupActualDatetime", "PickupDepartTime", "EventDateTime", "DriversNotes"];

    public static MobileApiStore Store { get; } = new(Path.Combine(AppContext.BaseDirectory, "seed.json"));

    /// <summary>Loads the seed, then builds, maps and starts the server on the given URL(s) (';'-separated).</summary>
    public static WebApplication Start(string url)
    {
        Store.Reload();
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.Use(async (c, next) =>
        {
            // Empty path segments, as a doubled slash leaves, are dropped.
            var path = "/" + string.Join('/', (c.Request.Path.Value ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries));
            c.Request.Path = path;
            if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) && !Public.Contains(path, StringComparer.OrdinalIgnoreCase) && Caller(c) == null)
                c.Response.StatusCode = 401;
            else await next(c);
        });
        app.UseRouting();
        Map(app);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    private static JsonObject? Caller(HttpContext c)
    {
        var header = c.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            var pair = Encoding.ASCII.GetString(Convert.FromBase64String(header[6..].Trim())).Split(':', 2);
            lock (Store) return Store.Driver(pair[0], pair.ElementAtOrDefault(1));
        }
        catch (FormatException) { return null; }
    }

    /// <summary>Reads the JSON body, runs the handler under the store's lock and writes its answer as JSON.</summary>
    private static RequestDelegate H(Func<HttpContext, JsonNode?, object?> handler) => async c =>
    {
        var body = c.Request.ContentLength > 0 ? await JsonNode.ParseAsync(c.Request.Body) : null;
        IResult result;
        lock (Store)
        {
            var answer = handler(c, body);
            result = answer as IResult ?? Results.Text(JsonSerializer.Serialize(answer, Json), "application/json");
        }
        await result.ExecuteAsync(c);
    };

    private static string? Q(HttpContext c, string key) => c.Request.Query[key].ToString() is { Length: > 0 } v ? v : null;

    private static int? QInt(HttpContext c, string key) => int.TryParse(Q(c, key), out var i) ? i : null;

    private static DateTime? QDay(HttpContext c, string key) =>
        DateTime.TryParseExact(Q(c, key), "MM-dd-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    private static int Id(HttpContext c) => int.Parse((string)c.Request.RouteValues["id"]!);

    private static string FileUrl(string folder, int id, string? name) => $"https://files.example/{folder}/{(string.IsNullOrEmpty(name) ? id + ".jpg" : name)}";

    private static IEnumerable<JsonObject> Today(DateTime? day) => Store.All("Stops").Where(s => Day(s["ShipDate"]) == (day ?? DateTime.Today));

    private static void Map(WebApplication app)
    {
        var api = app.MapGroup("/api");
        var s = Store;
        var notFound = Results.NotFound();

        api.MapPost("drivers/authenticate", H((c, b) =>
        {
            var driver = s.Driver(Str(b?["DriverNumber"]), Str(b?["Pass"]))?.DeepClone();
            if (driver == null) return Results.Unauthorized();
            driver["Password"] = null;
            return driver;
        }));

        api.MapGet("DriverActivityLog", H((c, b) => s.All("ActivityLogs").LastOrDefault(l => Str(l["DriverNumber"]) == Q(c, "driverNumber"))));
        api.MapPost("DriverActivityLog", H((c, b) =>
        {
            var log = s.New(b);
            s["ActivityLogs"].Add(log);
            return log;
        }));
        api.MapPatch("DriverActivityLog/{driverNumber}", H((c, b) =>
        {
            var log = s.All("ActivityLogs").LastOrDefault(l => Str(l["DriverNumber"]) == (string?)c.Request.RouteValues["driverNumber"]);
            if (log == null) return notFound;
            Merge(log, b);
            return log;
        }));

        api.MapGet("manifest", H((c, b) => s.All("Manifests")
            .Where(m => Int(m["AssignedDriverId"]) == QInt(c, "driver_id") && Day(m["ManifestDate"]) == QDay(c, "date")).ToList()));
        api.MapPut("manifest/{id:int}", H((c, b) =>
        {
            var manifest = s.Find("Manifests", Id(c));
            if (manifest == null) return notFound;
            Merge(manifest, b);
            Drop(manifest, "IsSelect", "IsVisible");
            return manifest;
        }));

        api.MapGet("mobilestops", H((c, b) => s.Stops(Q(c, "driverNumber"), QDay(c, "date"), QInt(c, "manifest_id"),
            Q(c, "manifest_number"), Q(c, "filter") == "modified")));
        api.MapPatch("mobilestops/{id:int}", H((c, b) =>
        {
            var stop = s.Find("Stops", Id(c));
            if (stop == null) return notFound;
            Merge(stop, b, StopPatch);
            if (Int(b?["ExceptionCode"]) is int code) stop["ExceptionCodeNavigation"] = s.Find("ExceptionCodes", code)?.DeepClone();
            s.Touch(Id(c));
            return stop;
        }));
        api.MapGet("mobilestops/pronumberdtl", H((c, b) =>
        {
            var pro = Q(c, "pronumber");
            var other = s.All("Stops").FirstOrDefault(x => pro != null && Str(x["ProLabelNumber"]) == pro);
            return other == null ? "" : $"Pro number {pro} is already used on stop {other["stop_event_id"]} ({other["StopName"]}, manifest {other["Manifest"]})";
        }));

        api.MapGet("exceptioncodes", H((c, b) => s["ExceptionCodes"]));
        api.MapGet("settings", H((c, b) => s["Settings"]));
        api.MapGet("terminal", H((c, b) => s["Terminals"]));

        api.MapPost("mobileimages", H((c, b) =>
        {
            var stop = s.Find("Stops", Int(b?["StopDetailId"]) ?? 0)
                ?? s.All("Stops").FirstOrDefault(x => Int(x["stop_event_id"]) == Int(b?["StopEventId"]));
            if (stop == null) return notFound;
            var image = s.New(b);
            Strip(image);
            image["StopDetailId"] = Int(stop["Id"]);
            image["ServerPathName"] = FileUrl("mobileimages", Int(image["Id"])!.Value, Str(image["Filename"]));
            Arr(stop, "MobileImages").Add(image);
            s.Touch(Int(stop["Id"])!.Value);
            return image;
        }));

        api.MapGet("item", H((c, b) => Today(QDay(c, "date")).SelectMany(s.Items).ToList()));
        api.MapPost("item", H((c, b) =>
        {
            var items = (b as JsonArray ?? []).OfType<JsonObject>().ToList();
            if (items.Any(i => s.Find("Stops", Int(i["StopDetailId"]) ?? 0) == null)) return false;
            foreach (var item in items.Select(s.New))
            {
                item["ItemScanEvent"] ??= new JsonArray();
                Drop(item, "IsManualChecked", "IsStartManualProcess", "IsLoadScanned", "IsManualItem", "IsUpdatedToServer");
                Arr(s.Find("Stops", Int(item["StopDetailId"])!.Value)!, "ItemDetail").Add(item);
                s.Touch(Int(item["StopDetailId"])!.Value);
            }
            return true;
        }));
        api.MapDelete("item/{id:int}", H((c, b) =>
        {
            foreach (var stop in s.All("Stops").Where(x => QInt(c, "stopid") is not int sid || Int(x["Id"]) == sid))
            {
                var item = s.Items(stop).FirstOrDefault(i => Id(c) != 0 ? Int(i["Id"]) == Id(c) : Str(i["Barcode"]) == Q(c, "scan_code"));
                if (item == null) continue;
                Arr(stop, "ItemDetail").Remove(item);
                s.Touch(Int(stop["Id"])!.Value);
                return true;
            }
            return false;
        }));

        api.MapGet("itemscan", H((c, b) => Today(null).SelectMany(s.Items).SelectMany(i => Arr(i, "ItemScanEvent")).ToList()));
        api.MapPost("itemscan", H((c, b) =>
        {
            var item = s.FindItem(Int(b?["ItemDetailId"]) ?? 0);
            if (item == null) return notFound;
            var scan = s.New(b);
            scan["StopDetailId"] ??= item["StopDetailId"]?.DeepClone();
            Arr(item, "ItemScanEvent").Add(scan);
            s.Touch(Int(item["StopDetailId"]) ?? 0);
            return scan;
        }));

        api.MapPost("gps", H((c, b) =>
        {
            foreach (var point in (b as JsonArray ?? [])) s["Gps"].Add(s.New(point));
            return true;
        }));

        api.MapGet("drivermessages", H((c, b) => s.All("Messages")
            .Where(m => Int(m["DriverDetailId"]) == QInt(c, "driverId") && Day(m["MessageDate"]) == QDay(c, "messagedate")).ToList()));
        api.MapPost("drivermessages", H((c, b) =>
        {
            var message = s.New(b);
            if (Int(message["StatusId"]) is null or 0) message["StatusId"] = 1;
            foreach (var image in Arr(message, "DriverMessageImages").OfType<JsonObject>()) MessageImage(image, message);
            foreach (var reply in Arr(message, "DriverMessageReplies").OfType<JsonObject>()) Reply(reply, message);
            message["RepliesCount"] = Arr(message, "DriverMessageReplies").Count;
            s["Messages"].Add(message);
            return message;
        }));
        api.MapPut("drivermessages/{id:int}", H((c, b) =>
        {
            var message = s.Find("Messages", Id(c));
            if (message == null) return notFound;
            Merge(message, b, "DriverAcknowledgedDatetime", "DriverAcknowledgedGeoLong", "DriverAcknowledgedGeoLat");
            if (Int(b?["StatusId"]) is int status and not 0) message["StatusId"] = status;
            var replies = Arr(message, "DriverMessageReplies");
            foreach (var reply in (b?["DriverMessageReplies"] as JsonArray ?? []).OfType<JsonObject>())
                if (Int(reply["Id"]) is null or 0) replies.Add(Reply(s.New(reply), message));
                else if (replies.OfType<JsonObject>().FirstOrDefault(r => Int(r["Id"]) == Int(reply["Id"])) is { } stored && reply["ReadByDriver"] != null)
                    stored["ReadByDriver"] = reply["ReadByDriver"]!.DeepClone();
            message["RepliesCount"] = replies.Count;
            message["UpdatedAtUtc"] = DateTime.UtcNow.ToString("s") + "Z";
            return message;
        }));
        api.MapPost("drivermessages/drivermessageimage", H((c, b) =>
        {
            var message = s.Find("Messages", Int(b?["DriverMessageDetailId"]) ?? 0);
            if (message == null) return notFound;
            var image = MessageImage(s.New(b), message);
            Arr(message, "DriverMessageImages").Add(image);
            return image;
        }));

        api.MapGet("freightissue/status", H((c, b) => s["FreightIssueStatuses"]));
        api.MapGet("freightissue", H((c, b) => s.All("FreightIssues").Where(i => (QInt(c, "driver_Id") is not int driver || Int(i["DriverDetailId"]) == driver)
            && (QInt(c, "status") is not int status || status == -1 || Int(i["Status"]) == status)).Select(FreightIssueRow).ToList()));
        api.MapPost("freightissue", H((c, b) =>
        {
            var issue = s.New(b);
            Drop(issue, "BarcodeTypes", "IsUpdatedToServer", "LatestNote");
            var id = Int(issue["Id"])!.Value;
            foreach (var image in Arr(issue, "UnknownFreightImage").OfType<JsonObject>())
            {
                Strip(image);
                image["IssueId"] = id;
                image["ServerPathName"] = FileUrl("freightissue", s.NextId(), Str(image["Filename"]));
            }
            FreightNotesAndBarcodes(issue, b, id);
            s["FreightIssues"].Add(issue);
            return issue;
        }));
        api.MapPut("freightissue/{id:int}", H((c, b) =>
        {
            var issue = s.Find("FreightIssues", Id(c));
            if (issue == null) return notFound;
            Merge(issue, b, "Status", "TerminalLocatedId");
            FreightNotesAndBarcodes(issue, b, Id(c));
            return issue;
        }));
        api.MapPost("freightissue/unknownfreightimage", H((c, b) =>
        {
            var issue = s.Find("FreightIssues", Int(b?["DriverMessageDetailId"]) ?? 0);
            if (issue == null) return notFound;
            var number = s.NextId();
            var name = Str(b?["Filename"]) is { Length: > 0 } f ? f : $"{number}.jpg";
            var image = new JsonObject { ["IssueId"] = Int(issue["Id"]), ["Filename"] = name, ["DriverNumber"] = Str(b?["DriverNumber"]), ["ServerPathName"] = FileUrl("freightissue", number, name) };
            Arr(issue, "UnknownFreightImage").Add(image);
            return image;
        }));
        api.MapDelete("freightissue/{id:int}", H((c, b) =>
        {
            foreach (var issue in s.All("FreightIssues").Where(i => QInt(c, "issueid") is not int iid || Int(i["Id"]) == iid))
            {
                var barcodes = Arr(issue, "UnknownFreightBarcode");
                var barcode = barcodes.OfType<JsonObject>().FirstOrDefault(x => Id(c) != 0 ? Int(x["Id"]) == Id(c)
                    : Str(x["BarcodeValue"]) == Q(c, "scan_code") && Int(x["BarcodeTypeId"]) == QInt(c, "type_id"));
                if (barcode != null) return barcodes.Remove(barcode);
            }
            return false;
        }));

        app.MapGet("/mobile-apk/apk_info.json", H((c, b) => s.Data["ApkInfo"]));
        app.MapGet("/mobile-apk/{name}", (string name) =>
        {
            var file = Path.Combine(AppContext.BaseDirectory, "apk", Path.GetFileName(name));
            return File.Exists(file) ? Results.File(file, "application/vnd.android.package-archive") : Results.NotFound();
        });
    }

    /// <summary>Leaves out what only the device keeps (UI flags, local paths).</summary>
    private static void Drop(JsonObject record, params string[] keys)
    {
        foreach (var key in keys) record.Remove(key);
    }

    /// <summary>Images are kept without their bytes and the device's local path.</summary>
    private static void Strip(JsonObject image) => Drop(image, "ImageByte", "PathName");

    private static JsonObject MessageImage(JsonObject image, JsonObject message)
    {
        Strip(image);
        image["Id"] = Int(image["Id"]) is null or 0 ? Store.NextId() : image["Id"]!.DeepClone();
        image["DriverMessageDetailId"] = Int(message["Id"]);
        image["ServerPathName"] = FileUrl("drivermessages", Int(image["Id"])!.Value, Str(image["Filename"]));
        if (Day(image["CreatedAt"])?.Year is null or 1) image["CreatedAt"] = Now();
        return image;
    }

    private static JsonObject Reply(JsonObject reply, JsonObject message)
    {
        reply["Id"] = Int(reply["Id"]) is null or 0 ? Store.NextId() : reply["Id"]!.DeepClone();
        reply["DriverMessageDetailId"] = Int(message["Id"]);
        if (Day(reply["CreatedAtUtc"])?.Year is null or 1) reply["CreatedAtUtc"] = DateTime.UtcNow.ToString("s") + "Z";
        if (Day(reply["CreatedAtLocal"])?.Year is null or 1) reply["CreatedAtLocal"] = Now();
        return reply;
    }

    /// <summary>A copy of the issue with the descriptions its list shows: status and terminal names.</summary>
    private static JsonObject FreightIssueRow(JsonObject issue)
    {
        var row = issue.DeepClone().AsObject();
        row["StatusDescription"] = Str(Store.All("FreightIssueStatuses").FirstOrDefault(x => Int(x["StatusCode"]) == Int(issue["Status"]))?["StatusDescription"]);
        row["TerminalName"] = Str(Store.Find("Terminals", Int(issue["TerminalLocatedId"]) ?? 0)?["Name"]);
        return row;
    }

    /// <summary>Replaces the issue's notes and barcodes by the body's; new barcodes get Ids.</summary>
    private static void FreightNotesAndBarcodes(JsonObject issue, JsonNode? body, int id)
    {
        if (body?["UnknownFreightNotes"] is JsonArray notes)
        {
            issue["UnknownFreightNotes"] = notes.DeepClone();
            foreach (var note in Arr(issue, "UnknownFreightNotes").OfType<JsonObject>()) note["IssueId"] = id;
        }
        if (body?["UnknownFreightBarcode"] is not JsonArray barcodes) return;
        issue["UnknownFreightBarcode"] = barcodes.DeepClone();
        foreach (var barcode in Arr(issue, "UnknownFreightBarcode").OfType<JsonObject>())
        {
            if (Int(barcode["Id"]) is null or 0) barcode["Id"] = Store.NextId();
            barcode["IssueId"] = id;
        }
    }
}
