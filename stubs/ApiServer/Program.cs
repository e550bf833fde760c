// Stand-in for the vehicle-tracking service's web API that the app reaches through ApiHelper: serves every route
// ApiHelper builds, computed from the in-memory state loaded from seed.json (see its "_about").
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.ResponseCompression;
using StandIn;
using static StandIn.State;
using Group = StandIn.Group;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => { o.SerializerOptions.PropertyNamingPolicy = null; o.SerializerOptions.Converters.Add(new FloatJson()); });
builder.Services.AddResponseCompression(o => { o.EnableForHttps = true; o.Providers.Add<GzipCompressionProvider>(); });
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var S = State.Load(Environment.GetEnvironmentVariable("STANDIN_SEED") ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
var gate = new SemaphoreSlim(1);
var NF = Results.NotFound();
var BadTz = Results.BadRequest(new { error = "unknown time zone code" });
var Eq = StringComparer.OrdinalIgnoreCase;
var faults = new List<(string Path, int? Status)>();

// One request at a time; time-driven changes are applied first. Every route but login, forgot
// password and the test-only routes needs "Authorization: Basic base64(productID:token)".
app.UseResponseCompression();
app.Use(async (c, next) =>
{
    // A phone never has its answer at once: the network's delay is kept.
    await Task.Delay(20);
    await gate.WaitAsync();
    try
    {
        S.Tick(DateTime.UtcNow);
        var p = c.Request.Path.Value!.TrimEnd('/').ToLowerInvariant();
        var fault = faults.FirstOrDefault(f => p.StartsWith(f.Path));
        if (fault.Path is not null)
        {
            faults.Remove(fault);
            c.Response.StatusCode = fault.Status ?? 200;
            c.Response.ContentType = "text/html";
            await c.Response.WriteAsync("<html><body>Service unavailable</body></html>");
            return;
        }
        c.Items["off"] = Offset(c.Request.Headers["TimeZone"]) ?? 0;
        if (!(p == "/user/login" || p.StartsWith("/user/forgotpassword/") || p.StartsWith("/standin/")))
        {
            var (u, prod) = Basic(c.Request.Headers.Authorization);
            if (u is null) { c.Response.StatusCode = 401; c.Response.Headers.WWWAuthenticate = "Basic realm=\"sellalialive\""; return; }
            c.Items["me"] = u; c.Items["prod"] = prod;
        }
        await next();
    }
    finally { gate.Release(); }
});

(User?, string) Cred(string? product, string? token) =>
    token is not null && S.Sessions.TryGetValue(token, out var name) && S.UserByName(name) is User u && product is not null && S.HasProduct(u, product) ? (u, product) : (null, "");
(User?, string) Basic(string? h)
{
    if (h is null || !h.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return (null, "");
    try { var s = Encoding.UTF8.GetString(Convert.FromBase64String(h[6..].Trim())); var i = s.IndexOf(':'); return i < 0 ? (null, "") : Cred(s[..i], s[(i + 1)..]); }
    catch (FormatException) { return (null, ""); }
}
User Me(HttpContext c) => (User)c.Items["me"]!;
string Prod(HttpContext c) => (string)c.Items["prod"]!;
int Off(HttpContext c) => (int)c.Items["off"]!;
Vehicle? Veh(HttpContext c, int id) => S.VehicleIn(Prod(c), id);
DateTime Now() { var n = DateTime.UtcNow; return n.AddTicks(-(n.Ticks % TimeSpan.TicksPerSecond)); }
static bool Has(string? s, string? filter) => string.IsNullOrEmpty(filter) || (s ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase);

// ---- user
app.MapPost("User/Login", (LoginBody b) =>
{
    var u = S.UserByName(b.userName);
    if (u is null || u.Password != b.password) return Results.Json(new { Products = Array.Empty<object>() });
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    S.Sessions[token] = u.Username;
    return Results.Json(new
    {
        Products = u.Products.Select(S.Prod).OfType<Product>().Select(p => new
        {
            name = p.Name, productid = p.ProductID, appurl = p.Verified ? $"https://www.sellalialive.example/Map.aspx?user={token}&amp;productID={p.ProductID}" : "verification failed",
            p.ProdLstID, displayname = p.DisplayName, ButtonLogoData = p.Logo, p.DisplayOrder, userID = u.UserID, p.BackGroundColor,
        }).ToList(),
    });
});

app.MapGet("User/ForgotPassword/{userName}", (string userName) => S.UserByName(userName) is User u
    ? new { Result = "ok", Message = $"A link to reset your password was sent to {Regex.Replace(u.Email, @"(?<=^.).*(?=@)", "***")}." }
    : new { Result = "error", Message = $"The username '{userName}' is not known." });

app.MapPost("Setting/ChangePassword", (HttpContext c, PasswordBody b) =>
{
    var me = Me(c);
    var err = !Eq.Equals(b.username, me.Username) ? "You can only change your own password."
        : b.currentPassword != me.Password ? "The current password is incorrect."
        : string.IsNullOrEmpty(b.newPassword1) ? "The new password may not be empty."
        : b.newPassword1 != b.newPassword2 ? "The new passwords do not match." : null;
    if (err is null) me.Password = b.newPassword1!;
    return new { result = err is null ? "ok" : "error", message = err ?? "Your password has been changed." };
});

app.MapGet("User/GetUserWebAccessLevel", (HttpContext c) => Me(c).WebAccessLevel);

// ---- departments, vehicles, trips
app.MapGet("Vehicle/GetDepartments/{id:int}", object (HttpContext c, int id, string? regfilter) =>
{
    var deps = S.Departments.Where(d => d.Product == Prod(c) && (id == -1 || d.ID == id)).ToList();
    if (id != -1 && deps.Count == 0) return NF;
    return deps.Select(d => new { DepartmentID = d.ID, DepartmentName = d.Name, VehicleCount = S.Vehicles.Count(v => v.Department == d.ID && Has(v.Registration, regfilter)) })
        .Where(d => string.IsNullOrEmpty(regfilter) || d.VehicleCount > 0).ToList();
});

app.MapGet("Vehicle/GetVehicles/{departmentID:int}/{flag}", object (HttpContext c, int departmentID, string? regfilter, int? vehicleID) =>
{
    if (departmentID != -1 && !S.Departments.Any(d => d.ID == departmentID && d.Product == Prod(c))) return NF;
    if (vehicleID is int id && Veh(c, id) is null) return NF;
    return S.VehiclesOf(Prod(c)).Where(v => (departmentID == -1 || v.Department == departmentID) && Has(v.Registration, regfilter) && (vehicleID is null || v.ID == vehicleID))
        .Select(S.VehicleView).ToList();
});

app.MapGet("Vehicle/GetTrips/{vehicleID:int}/{tz}", object (HttpContext c, int vehicleID, string tz, bool? extra) =>
    Offset(tz) is not int off ? BadTz : Veh(c, vehicleID) is not Vehicle v ? NF
    : v.Trips.AsEnumerable().Reverse().Select(t => S.TripView(v, t, off, extra ?? true)).ToList());

app.MapGet("Vehicle/GetExceptionTypes/{vehicleID:int}", object (HttpContext c, int vehicleID) =>
    Veh(c, vehicleID) is null ? NF : S.ExceptionTypes.Select(e => new { e.Type, e.Name }).ToList());

app.MapGet("Vehicle/Arm/{vehicleID:int}", object (HttpContext c, int vehicleID) => Arm(c, vehicleID, true));
app.MapGet("Vehicle/Disarm/{vehicleID:int}", object (HttpContext c, int vehicleID) => Arm(c, vehicleID, false));
object Arm(HttpContext c, int id, bool armed) { if (Veh(c, id) is not Vehicle v) return NF; v.Armed = armed; return new { VehicleID = v.ID, v.Armed }; }

app.MapGet("BusinessPrivate/SetBusinessTrip/{vehicleID:int}/{tripID}", object (HttpContext c, int vehicleID, string tripID) => BusPriv(c, vehicleID, tripID, 1));
app.MapGet("BusinessPrivate/SetPrivateTrip/{vehicleID:int}/{tripID}", object (HttpContext c, int vehicleID, string tripID) => BusPriv(c, vehicleID, tripID, 2));
object BusPriv(HttpContext c, int vehicleID, string tripID, int value)
{
    if (Veh(c, vehicleID) is not Vehicle v || Num(tripID) is not double id || FindTrip(v, id, Off(c)) is not Trip t) return NF;
    t.Business = value; return new { TripID = Ole(t.Start(), Off(c)), IsBusPrivTrip = t.Business };
}

// ---- positions
app.MapGet("VehiclePosition/GetLatestVehiclePositions/{vehicleID:int}/{tz}", object (HttpContext c, int vehicleID, string tz) =>
    Offset(tz) is not int off ? BadTz : Veh(c, vehicleID) is not Vehicle v ? NF : new[] { S.PositionsView(v, Fixes(v).TakeLast(1), off) });

app.MapGet("VehiclePosition/GetTripPositions/{vehicleID:int}/{tz}/{tripID}/{flag}", object (HttpContext c, int vehicleID, string tz, string tripID) =>
{
    if (Offset(tz) is not int off) return BadTz;
    if (Veh(c, vehicleID) is not Vehicle v || Num(tripID) is not double id || FindTrip(v, id, off) is not Trip t) return NF;
    return new[] { S.PositionsView(v, Fixes(v).Where(f => f.T == t), off) };
});

// The exception's position and its neighbours within its trip.
app.MapGet("VehiclePosition/GetAlertPositions/{vehicleID:int}/{tz}/{tripID}/{exceptionType:int}/{exceptionID}", object (HttpContext c, int vehicleID, string tz, string tripID, int exceptionType, string exceptionID) =>
{
    if (Offset(tz) is not int off) return BadTz;
    if (Veh(c, vehicleID) is not Vehicle v || Num(exceptionID) is not double eid) return NF;
    var trip = Num(tripID) is double tid ? FindTrip(v, tid, off) : null;
    var fx = Fixes(v);
    bool At(Fix f, int o) => Near(f.P.At, FromOle(eid, o));
    var i = fx.FindIndex(f => (trip is null || f.T == trip) && f.P.Exceptions.Contains(exceptionType) && At(f, off));
    if (i < 0) i = fx.FindIndex(f => (trip is null || f.T == trip) && f.P.Exceptions.Contains(exceptionType) && At(f, 0));
    if (i < 0) return NF;
    return new[] { S.PositionsView(v, fx.Where((f, k) => f.T == fx[i].T && Math.Abs(k - i) <= 1), off) };
});

// "{ids}/{tz}" with ids comma-separated; a catch-all so that an empty id list ("//tz") still matches.
app.MapGet("VehiclePosition/GetMultiVehiclePositions/{**rest}", object (HttpContext c, string rest) =>
{
    var parts = rest.Split('/');
    if (parts.Length != 2 || Offset(parts[1]) is not int off) return BadTz;
    var vs = new List<Vehicle>();
    foreach (var s in parts[0].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        if (int.TryParse(s, out var id) && Veh(c, id) is Vehicle v) vs.Add(v); else return NF;
    return vs.Select(v => S.PositionsView(v, Fixes(v).TakeLast(1), off)).ToList();
});

// ---- vehicle settings and info
app.MapGet("Setting/GetVehicleSettings/{vehicleID:int}", object (HttpContext c, int vehicleID) =>
{
    if (Veh(c, vehicleID) is not Vehicle v) return NF;
    var p = S.Prod(Prod(c))!;
    return new
    {
        RegistrationFleetNum = v.RegFleet(), TripScore = v.ShowTripScore, Business = v.ShowBusiness, v.TimeZone,
        ShowTripScoreOption = p.TripScoreOption, ShowBusinessOption = p.BusinessOption, ShowVehicleSettings = p.TripScoreOption || p.BusinessOption,
    };
});

app.MapPost("Setting/SetVehicleSettings", object (HttpContext c, SettingsBody b) =>
{
    if (Veh(c, b.vehicleID) is not Vehicle v) return NF;
    v.ShowTripScore = b.showTripScore != 0; v.ShowBusiness = b.showBusinessButton != 0;
    return new { VehicleID = v.ID, TripScore = v.ShowTripScore, Business = v.ShowBusiness };
});

app.MapGet("Setting/GetVehicleInfo/{vehicleID:int}", object (HttpContext c, int vehicleID) =>
    Veh(c, vehicleID) is not Vehicle v ? NF : new { RegistrationFleetNum = v.RegFleet(), v.Make, v.Model, v.Colour, v.VIN });

// ---- alerts and scores
object Alerts(HttpContext c, IEnumerable<Vehicle> vs) => S.Alerts.Where(a => a.Users.Contains(Me(c).Username, Eq))
    .Join(vs, a => a.Vehicle, v => v.ID, (a, v) => (a, v)).OrderByDescending(x => x.a.At).Select(x => S.AlertView(x.a, x.v, Off(c))).ToList();

app.MapGet("Vehicle/GetAlerts", (HttpContext c, string? regfilter) => Alerts(c, S.VehiclesOf(Prod(c)).Where(v => Has(v.Registration, regfilter))));

// Here the product in the path decides what is visible (it must be one of the user's products).
app.MapGet("Vehicle/GetAlerts/{vehicleID:int}/{productID}", object (HttpContext c, int vehicleID, string productID) =>
    !S.HasProduct(Me(c), productID) ? Results.Unauthorized() : S.VehicleIn(productID, vehicleID) is not Vehicle v ? NF : Alerts(c, [v]));

app.MapGet("Vehicle/GetTripScore/{vehicleID:int}/{tripID}", object (HttpContext c, int vehicleID, string tripID) =>
    Veh(c, vehicleID) is not Vehicle v || Num(tripID) is not double id || FindTrip(v, id, Off(c)) is not Trip t ? NF
    : S.ScoreView(v, [t], t.Start(), t.End(), t, Off(c)));

app.MapGet("Vehicle/GetRangeScore/{vehicleID:int}", object (HttpContext c, int vehicleID, string? dateTimeStart, string? dateTimeEnd) =>
{
    if (Veh(c, vehicleID) is not Vehicle v) return NF;
    if (ParseTime(dateTimeStart, Off(c)) is not DateTime s || ParseTime(dateTimeEnd, Off(c)) is not DateTime e || e < s)
        return Results.BadRequest(new { error = "dateTimeStart and dateTimeEnd must be yyyy-MM-ddTHH:mm:ss, start before end" });
    return S.ScoreView(v, TripsIn(v, s, e), s, e, null, Off(c));
});

// ---- areas
app.MapGet("Area/GetAreas/{vehicleID:int}", object (HttpContext c, int vehicleID) =>
    Veh(c, vehicleID) is not Vehicle v ? NF : S.Areas.Where(a => a.Vehicle == v.ID).Select(a => new { a.ID, a.Name, a.WKT, a.CategoryID }).ToList());

// Legacy form post: credentials in the form too. Adds a square (category 11) of Size metres around Point.
app.MapPost("SaveWaypointAreaFromPoint.aspx", async (HttpContext c) =>
{
    if (!c.Request.HasFormContentType) return Results.Json(new { showText = "Expected a form post" });
    var f = await c.Request.ReadFormAsync();
    var (u, prod) = Cred(f["ProductID"], f["User"]);
    if (u is null) return Results.Unauthorized();
    var m = Regex.Match(f["Point"].ToString(), @"^\s*POINT\s*\(\s*(\S+)\s+(\S+)\s*\)\s*$", RegexOptions.IgnoreCase);
    double lon = m.Success ? Num(m.Groups[1].Value) ?? double.NaN : double.NaN, lat = m.Success ? Num(m.Groups[2].Value) ?? double.NaN : double.NaN;
    var name = f["Name"].ToString().Trim();
    string? err = !int.TryParse(f["VehicleID"], out var vid) || S.VehicleIn(prod, vid) is null ? "Unknown vehicle"
        : name == "" ? "Please give the waypoint a name"
        : !(Math.Abs(lon) <= 180 && Math.Abs(lat) <= 85) ? "Point must be WKT like POINT(longitude latitude)"
        : !int.TryParse(f["Size"], out var size) || size < 1 || size > 100000 ? "Size must be a width in metres from 1 to 100000" : null;
    if (err is not null) return Results.Json(new { showText = err });
    double half = int.Parse(f["Size"]!) / 2.0, dy = half / 111320, dx = half / (111320 * Math.Cos(lat * Math.PI / 180));
    string P(double x, double y) => Wkt(x) + " " + Wkt(y);
    S.Areas.Add(new Area
    {
        ID = (int)NextId(S.Areas.Select(a => (long)a.ID), 1), Vehicle = vid, CategoryID = 11, Name = name,
        WKT = $"POLYGON(({P(lon - dx, lat - dy)}, {P(lon + dx, lat - dy)}, {P(lon + dx, lat + dy)}, {P(lon - dx, lat + dy)}, {P(lon - dx, lat - dy)}))",
    });
    return Results.Json(new { showText = "Added waypoint area" });
});

// ---- cameras
Camera? Cam(HttpContext c, long id) => S.Cameras.FirstOrDefault(x => x.ID == id && Veh(c, x.Vehicle) is not null);
CameraRequest? Req(HttpContext c, long id) => S.CameraRequests.FirstOrDefault(r => r.ID == id && Cam(c, r.Camera) is not null);

// The optional dateTime does not change the list: every camera of the vehicle is returned.
app.MapGet("Camera/GetCameras/{vehicleID:int}", object (HttpContext c, int vehicleID) => Veh(c, vehicleID) is null ? NF
    : S.Cameras.Where(x => x.Vehicle == vehicleID).Select(x => new { x.ID, CameraName = x.Name, MinutesLastReported = MinutesLastReported(x, DateTime.UtcNow) }).ToList());

app.MapGet("Camera/CreateLatestRequest/{cameraID:long}", object (HttpContext c, long cameraID) =>
{
    if (Cam(c, cameraID) is not Camera cam) return NF;
    var r = new CameraRequest { ID = NextId(S.CameraRequests.Select(x => x.ID), 9001), Camera = cam.ID, At = Now(), CameraOnline = MinutesLastReported(cam, DateTime.UtcNow) is <= 2 };
    S.CameraRequests.Add(r);
    return S.RequestView(r, Off(c));
});

app.MapGet("Camera/GetCameraRequest/{id:long}", object (HttpContext c, long id) => Req(c, id) is not CameraRequest r ? NF : S.RequestView(r, Off(c)));

app.MapGet("Camera/GetLatestCameraFrame/{requestID:long}", object (HttpContext c, long requestID) => Req(c, requestID) is not CameraRequest r ? NF
    : S.FramesView(S.Cameras.First(x => x.ID == r.Camera), S.Frames.Where(f => f.Camera == r.Camera && r.FrameNumber == f.FrameNumber), Off(c)));

app.MapGet("Camera/GetCameraFrames/{cameraID:long}", object (HttpContext c, long cameraID, string? dateTimeStart, string? dateTimeEnd) =>
{
    if (Cam(c, cameraID) is not Camera cam) return NF;
    if (ParseTime(dateTimeStart, Off(c)) is not DateTime s || ParseTime(dateTimeEnd, Off(c)) is not DateTime e)
        return Results.BadRequest(new { error = "dateTimeStart and dateTimeEnd must be yyyy-MM-ddTHH:mm:ss" });
    return S.FramesView(cam, S.Frames.Where(f => f.Camera == cam.ID && f.At >= s && f.At <= e), Off(c));
});

// 99999 (or more) = the latest frame; otherwise the last frame at or before that OLE date (caller's zone).
app.MapGet("Camera/GetLastStoredCameraFrame/{cameraID:long}/{oleDate}", object (HttpContext c, long cameraID, string oleDate) =>
{
    if (Cam(c, cameraID) is not Camera cam) return NF;
    if (Num(oleDate) is not double d) return Results.BadRequest(new { error = "the date must be an OLE Automation date" });
    var cut = d >= 99999 ? DateTime.MaxValue : FromOle(d, Off(c))?.AddSeconds(0.5) ?? DateTime.MinValue;
    return S.FramesView(cam, S.Frames.Where(f => f.Camera == cam.ID && f.At <= cut).OrderBy(f => f.At).TakeLast(1), Off(c));
});

// ---- mobile
object Register(HttpContext c, string route, string? username, string? type, string? messagingid, string? appVersion)
{
    if (!Eq.Equals(username, Me(c).Username)) return Results.BadRequest(new { error = "username must be the signed-in user" });
    if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(messagingid)) return Results.BadRequest(new { error = "type and messagingid are required" });
    S.Devices[Me(c).Username] = new Device { Username = Me(c).Username, Type = type, MessagingID = messagingid, AppVersion = appVersion, Route = route, ProductID = Prod(c), At = Now() };
    return true;
}
app.MapGet("Mobile/RegisterDevice", object (HttpContext c, string? username, string? type, string? messagingid) => Register(c, "RegisterDevice", username, type, messagingid, null));
app.MapGet("Mobile/RegisterDeviceV2", object (HttpContext c, string? username, string? type, string? messagingid, string? appVersion) => Register(c, "RegisterDeviceV2", username, type, messagingid, appVersion));

app.MapGet("Mobile/GetLatestAppVersion/{userName}/{platform}", (string userName, string platform) =>
    S.UserByName(userName) is not null && S.AppVersions.FirstOrDefault(kv => Eq.Equals(kv.Key, platform)).Value is string ver ? Results.Json(ver) : NF);

// ---- communicator
IEnumerable<Group> MyGroups(HttpContext c) => S.Groups.Where(g => g.Members.Any(m => Eq.Equals(m.User, Me(c).Username)));
Group? MyGroup(HttpContext c, long id) => MyGroups(c).FirstOrDefault(g => g.ID == id);
Message? MyMessage(HttpContext c, long id) => S.Messages.FirstOrDefault(m => m.ID == id && MyGroup(c, m.Group) is not null);
Member? MyMember(HttpContext c, long id) => MyGroups(c).SelectMany(g => g.Members).FirstOrDefault(m => m.ID == id);

app.MapGet("Communicator/GetGroups/{username}", object (HttpContext c, string username, string? regfilter) => !Eq.Equals(username, Me(c).Username) ? NF
    : MyGroups(c).Where(g => Has(g.Name, regfilter) || g.Members.Any(m => m.User is null && (Has(S.MemberName(m), regfilter) || Has(S.VehicleById(m.Vehicle)?.Registration, regfilter))))
        .Select(g => new { MemberID = g.Members.First(m => Eq.Equals(m.User, Me(c).Username)).ID, g.ID, g.Name, g.GroupType }).ToList());

// Oldest first. A message counts as removed once any member marked it removed.
app.MapPost("Communicator/GetMessagesByGroupID", object (HttpContext c, MessagesBody b) => MyGroup(c, b.id) is not Group g ? NF : new
{
    HasMore = false,
    Messages = S.Messages.Where(m => m.Group == g.ID && m.RemovedBy.Count == 0)
        .OrderBy(m => m.At).ThenBy(m => m.ID).Select(m => S.MessageView(m, b.includeData, Off(c))).ToList(),
});

app.MapPost("Communicator/GetMessageStatuses", (HttpContext c, StatusesBody b) =>
    (b.commsDataIDs ?? []).Distinct().Select(id => MyMessage(c, id)).OfType<Message>()
        .ToDictionary(m => m.ID.ToString(CultureInfo.InvariantCulture), m => m.Recipients.Select(r => S.RecipientView(m, r, Off(c))).ToList()));

app.MapPost("Communicator/SendAudio", object (HttpContext c, AudioBody b) =>
{
    if (MyGroup(c, b.commsGroupID) is not Group g) return NF;
    if (!g.Members.Any(m => m.ID == b.senderCommsGroupMemberID)) return Results.BadRequest(new { error = "the sender is not a member of that group" });
    byte[] wav; try { wav = Convert.FromBase64String(b.audio ?? ""); } catch (FormatException) { return Results.BadRequest(new { error = "audio must be base64" }); }
    if (!Wav(wav).IsWav) return Results.BadRequest(new { error = "audio is not a WAV file" });
    var now = Now(); var rid = NextId(S.Messages.SelectMany(m => m.Recipients).Select(r => r.ID), 5001);
    var msg = new Message { ID = NextId(S.Messages.Select(m => m.ID), 4001), Group = g.ID, Sender = b.senderCommsGroupMemberID, At = now, Wav = wav };
    msg.Recipients = g.Members.Select((m, i) => new Recipient { ID = rid + i, Member = m.ID, Status = m.ID == msg.Sender ? 1 : 4, At = now }).ToList();
    S.Messages.Add(msg);
    return new { CommsData_ID = msg.ID, Datetime = Loc(now, Off(c)) };
});

app.MapGet("Communicator/MarkAsRead/{memberID:long}/{dataID:long}", object (HttpContext c, long memberID, long dataID) =>
{
    if (MyMessage(c, dataID) is not Message m || m.Recipients.FirstOrDefault(r => r.Member == memberID) is not Recipient r) return NF;
    if (r.Status != 1) { r.Status = 6; r.At = Now(); }
    return S.RecipientView(m, r, Off(c));
});

app.MapGet("Communicator/MarkAsRemoved/{memberID:long}/{dataID:long}", object (HttpContext c, long memberID, long dataID) =>
{
    if (MyMessage(c, dataID) is not Message m || !S.Groups.First(g => g.ID == m.Group).Members.Any(x => x.ID == memberID)) return NF;
    if (!m.RemovedBy.Contains(memberID)) m.RemovedBy.Add(memberID);
    return new { CommsData_ID = m.ID, m.RemovedBy };
});

app.MapGet("Communicator/GetCommsDataByID/{id:long}", object (HttpContext c, long id) =>
    MyMessage(c, id) is not Message m ? NF
    : m.Corrupt || State.Wav(m.Wav).Corrupt ? Results.Problem("The stored clip could not be read", statusCode: 500)
    : new { m.ID, Data = m.Wav, Datetime = Loc(m.At, Off(c)), Type = 1 });

app.MapGet("Communicator/GetGroupDetailsFromReceipientID/{recipientID:long}", object (HttpContext c, long recipientID) =>
{
    var hit = S.Messages.SelectMany(m => m.Recipients.Select(r => (m, r))).FirstOrDefault(x => x.r.ID == recipientID && MyGroup(c, x.m.Group) is not null);
    if (hit.m is null) return NF;
    var g = S.Groups.First(x => x.ID == hit.m.Group);
    return new { CommsGroup_ID = g.ID, g.Name, CommsGroupMember_ID = hit.r.Member, CommsData_ID = hit.m.ID };
});

app.MapPost("Communicator/CreateCommsRequest", object (HttpContext c, CommsBody b) =>
{
    if (MyMember(c, b.senderMember_ID) is null || S.MemberById(b.recipientMember_ID) is null) return NF;
    var q = new CommsRequest { ID = NextId(S.CommsRequests.Select(x => x.ID), 1), Sender = b.senderMember_ID, Recipient = b.recipientMember_ID, At = Now() };
    S.CommsRequests.Add(q);
    return new { q.ID, q.Status };
});

CommsRequest? LastRequest(long s, long r) => S.CommsRequests.LastOrDefault(q => q.Sender == s && q.Recipient == r);
app.MapGet("Communicator/GetCommsRequestMessageStatus/{sender:long}/{recipient:long}", (long sender, long recipient) => LastRequest(sender, recipient)?.Status ?? 0);

app.MapGet("Communicator/CheckIfAutoCommActive/{memberID:long}", object (long memberID) => S.MemberById(memberID) is not Member m ? NF : m.AutoComm);

app.MapPost("Communicator/CheckIfListenInActive", (CommsBody b) =>
    LastRequest(b.senderMember_ID, b.recipientMember_ID) is CommsRequest q && q.Status is 2 or 3 && (DateTime.UtcNow - q.At).TotalSeconds <= 60);

// A listen-in report naming the member listened to: "stop"/"cancel" makes the caller's last comms
// request to that member CANCELLED (4).
app.MapGet("Communicator/UpdateCommunication/{type}/{action}/{id:long}", object (HttpContext c, string type, string action, long id) =>
{
    if (S.CommsRequests.LastOrDefault(q => q.Recipient == id && MyMember(c, q.Sender) is not null) is not CommsRequest q) return NF;
    if (action is "stop" or "cancel") q.Status = 4;
    q.LastUpdate = $"{type}/{action}";
    return new { q.ID, q.Status };
});

// A playback report for a stored clip, kept on the message.
app.MapGet("Communicator/UpdateVoicePost/{type}/{action}/{id:long}", object (HttpContext c, string type, string action, long id) =>
{
    if (MyMessage(c, id) is not Message m) return NF;
    m.LastUpdate = $"{type}/{action}";
    return new { CommsData_ID = m.ID, m.LastUpdate };
});

app.MapGet("Communicator/GetGroupMembers/{groupID:long}", object (HttpContext c, long groupID) =>
    MyGroup(c, groupID) is not Group g ? NF : g.Members.Select(S.MemberView).ToList());

// ---- test only: the whole current state
app.MapGet("StandIn/State", () => Results.Json(S, State.Json));

// ---- test only: the next request whose path starts with `path` fails as a broken server answers:
// with `status`, or else with 200 and a page that is not JSON. GET tells how many are still to come.
app.MapPost("StandIn/Fail", (string path, int? status) => faults.Add((path.TrimEnd('/').ToLowerInvariant(), status)));
app.MapGet("StandIn/Fail", () => faults.Count);

app.Run();

record LoginBody(string? userName, string? password);
record PasswordBody(string? username, string? currentPassword, string? newPassword1, string? newPassword2);
record SettingsBody(int vehicleID, int showTripScore, int showBusinessButton);
record MessagesBody(long id, bool includeData);
record StatusesBody(long[]? commsDataIDs);
record AudioBody(string? audio, long senderCommsGroupMemberID, long commsGroupID);
record CommsBody(long senderMember_ID, long recipientMember_ID);

/// <summary>Doubles always go out with a decimal point: the app reads OLE dates (TripEndDT) with a
/// converter that only accepts JSON float tokens.</summary>
class FloatJson : JsonConverter<double>
{
    public override double Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) => r.GetDouble();
    public override void Write(Utf8JsonWriter w, double v, JsonSerializerOptions o)
    {
        var s = v.ToString("R", CultureInfo.InvariantCulture);
        w.WriteRawValue(s.Contains('.') || s.Contains('E') ? s : s + ".0");
    }
}
