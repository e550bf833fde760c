// Stand-in for the vehicle-tracking service's web API that ApiHelper calls: the in-memory state (loaded from
// seed.json), the time-driven changes (camera and comms requests) and the computed views.
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace StandIn;

public class Product { public string ProductID = "", Name = "", DisplayName = "", BackGroundColor = "", Logo = ""; public int ProdLstID, DisplayOrder; public bool Verified = true, TripScoreOption = true, BusinessOption = true; }
public class User { public string Username = "", Password = "", Name = "", Email = ""; public int UserID, WebAccessLevel; public List<string> Products = new(); }
public class ExcType { public int Type, Weight; public string Name = ""; }
public class Department { public int ID; public string Product = "", Name = ""; }
public class Vehicle
{
    public int ID, Department, OdometerKm; public int? TimeZone;
    public string Registration = "", FleetNum = "", Make = "", Model = "", Colour = "", VIN = "";
    public bool Armed, ShowTripScore = true, ShowBusiness = true;
    public List<Trip> Trips = new();
    public string RegFleet() => Registration + (FleetNum != "" ? $" ({FleetNum})" : "");
}
public class Trip { public int Business; public bool Ended = true; public List<Pos> Positions = new(); public DateTime Start() => Positions[0].At; public DateTime End() => Positions[^1].At; }
public class Pos { public DateTime At; public double Lat, Lon; public int Speed, Limit, Heading, GpsLock = 1; public string Address = ""; public int[] Exceptions = []; }
public class Area { public int ID, Vehicle, CategoryID; public string Name = "", WKT = ""; }
public class Camera { public long ID; public int Vehicle; public string Name = "", LiveImage = ""; public double? LastReportedMinutesBeforeStart; public double HeartbeatMinutes; public DateTime? LastReport; }
public class Frame { public long Camera; public DateTime At; public short FrameNumber; public string Image = ""; }
public class Alert { public int ID, Vehicle, Type, Notif; public DateTime At; public string Subject = "", Body = ""; public List<string> Users = new(); }
public class Group { public long ID; public string Name = ""; public byte GroupType = 1; public List<Member> Members = new(); }
public class Member { public long ID, Communicator; public string? User; public int Vehicle; public bool AutoComm; }
public class Message { public long ID, Group, Sender; public DateTime At; public int TypeOf = 1; public bool Corrupt; public byte[] Wav = []; public List<Recipient> Recipients = new(); public List<long> RemovedBy = new(); public string? LastUpdate; }
public class Recipient { public long ID, Member; public int Status; public DateTime At; }
public class CameraRequest { public long ID, Camera; public DateTime At; public int Status = 1; public bool CameraOnline; public short? FrameNumber; }
public class CommsRequest { public long ID, Sender, Recipient; public DateTime At; public int Status = 2; public string? LastUpdate; }
public class Device { public string Username = "", Type = "", MessagingID = "", Route = "", ProductID = ""; public string? AppVersion; public DateTime At; }

/// <summary>The whole state. Times are UTC; the views convert them to the caller's zone.</summary>
public class State
{
    public static readonly JsonSerializerOptions Json = new() { IncludeFields = true, PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public DateTime StartedUtc;
    public Dictionary<string, string> AppVersions = new();
    public List<Product> Products = new(); public List<User> Users = new(); public List<ExcType> ExceptionTypes = new();
    public List<Department> Departments = new(); public List<Vehicle> Vehicles = new(); public List<Area> Areas = new();
    public List<Camera> Cameras = new(); public List<Frame> Frames = new(); public List<Alert> Alerts = new();
    public List<Group> Groups = new(); public List<Message> Messages = new();
    public Dictionary<string, string> Sessions = new();   // token -> username
    public Dictionary<string, Device> Devices = new();    // username -> its device registration
    public List<CameraRequest> CameraRequests = new(); public List<CommsRequest> CommsRequests = new();

    public static State Load(string path)
    {
        var s = JsonSerializer.Deserialize<State>(File.ReadAllText(path), Json)!;
        s.StartedUtc = DateTime.UtcNow;
        foreach (var v in s.Vehicles)
        {
            foreach (var t in v.Trips) t.Positions.Sort((a, b) => a.At.CompareTo(b.At));
            v.Trips.RemoveAll(t => t.Positions.Count == 0);
            v.Trips.Sort((a, b) => a.Start().CompareTo(b.Start()));
        }
        foreach (var c in s.Cameras) c.LastReport = c.LastReportedMinutesBeforeStart is double m ? s.StartedUtc.AddMinutes(-m) : null;
        foreach (var r in s.Messages.SelectMany(m => m.Recipients.Select(r => (m, r))).Where(x => x.r.At == default)) r.r.At = r.m.At;
        return s;
    }

    /// <summary>Advances what time changes: camera requests finish 2 s after creation (a new frame when
    /// the camera was online, else FAILED), comms requests get their response 2 s after being sent.</summary>
    public void Tick(DateTime now)
    {
        foreach (var r in CameraRequests.Where(r => r.Status == 1 && (now - r.At).TotalSeconds >= 2))
        {
            var cam = Cameras.First(c => c.ID == r.Camera);
            if (!r.CameraOnline) { r.Status = 3; continue; }
            var mine = Frames.Where(f => f.Camera == cam.ID).OrderBy(f => f.At).ToList();
            var f = new Frame { Camera = cam.ID, At = r.At, FrameNumber = (short)(mine.Count == 0 ? 1 : mine.Max(x => x.FrameNumber) + 1), Image = cam.LiveImage != "" ? cam.LiveImage : mine.LastOrDefault()?.Image ?? "" };
            Frames.Add(f); r.Status = 2; r.FrameNumber = f.FrameNumber; cam.LastReport = r.At.AddSeconds(2);
        }
        foreach (var q in CommsRequests.Where(q => q.Status == 2 && (now - q.At).TotalSeconds >= 2)) q.Status = 3;
    }

    // ---- look-ups
    public User? UserByName(string? name) => Users.FirstOrDefault(u => string.Equals(u.Username, name, StringComparison.OrdinalIgnoreCase));
    public Product? Prod(string id) => Products.FirstOrDefault(p => p.ProductID == id);
    public bool HasProduct(User u, string id) => u.Products.Contains(id) && Prod(id)?.Verified == true;
    public string? ProductOf(Vehicle v) => Departments.FirstOrDefault(d => d.ID == v.Department)?.Product;
    public IEnumerable<Vehicle> VehiclesOf(string product) => Vehicles.Where(v => ProductOf(v) == product);
    public Vehicle? VehicleIn(string product, int id) => VehiclesOf(product).FirstOrDefault(v => v.ID == id);
    public string ExcName(int type) => ExceptionTypes.FirstOrDefault(e => e.Type == type)?.Name ?? $"Exception {type}";
    public static long NextId(IEnumerable<long> ids, long first) => Math.Max(first, ids.DefaultIfEmpty(0).Max() + 1);

    // ---- time: zone codes, OLE dates
    /// <summary>The app's zone code is (whole UTC offset hours - 2), and 21 for CET (UTC+1).</summary>
    public static int? Offset(string? code) => !int.TryParse(code, NumberStyles.Integer, Inv, out var c) ? null : c == 21 ? 1 : c + 2 is >= -14 and <= 14 ? c + 2 : null;
    public static DateTime Loc(DateTime utc, int off) => DateTime.SpecifyKind(utc.AddHours(off), DateTimeKind.Unspecified);
    public static double Ole(DateTime utc, int off) => Loc(utc, off).ToOADate();
    public static DateTime? FromOle(double d, int off) => d is > -657435 and < 2958466 ? DateTime.SpecifyKind(DateTime.FromOADate(d).AddHours(-off), DateTimeKind.Utc) : null;
    public static bool Near(DateTime a, DateTime? b) => b is DateTime x && Math.Abs((a - x).TotalSeconds) < 0.5;
    public static double? Num(string? s) => double.TryParse(s?.Replace(',', '.'), NumberStyles.Float, Inv, out var d) ? d : null;
    /// <summary>A wall time sent by the app is in its zone; an explicit Z or offset is honoured.</summary>
    public static DateTime? ParseTime(string? s, int off) => !DateTime.TryParse(s, Inv, DateTimeStyles.RoundtripKind, out var d) ? null
        : d.Kind == DateTimeKind.Utc ? d : d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d.AddHours(-off), DateTimeKind.Utc);

    /// <summary>A trip id is the OLE date of its start in the caller's zone; a UTC OLE date is accepted too.</summary>
    public static Trip? FindTrip(Vehicle v, double id, int off) =>
        v.Trips.FirstOrDefault(t => Near(t.Start(), FromOle(id, off))) ?? v.Trips.FirstOrDefault(t => Near(t.Start(), FromOle(id, 0)));

    // ---- geometry
    public static double Metres(Pos a, Pos b)
    {
        double r = Math.PI / 180, dLat = (b.Lat - a.Lat) * r, dLon = (b.Lon - a.Lon) * r;
        var h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(a.Lat * r) * Math.Cos(b.Lat * r) * Math.Pow(Math.Sin(dLon / 2), 2);
        return 6371000 * 2 * Math.Asin(Math.Sqrt(h));
    }
    public static double TripMetres(Trip t) => t.Positions.Zip(t.Positions.Skip(1), Metres).Sum();
    public static string Wkt(double x) => x.ToString("0.######", Inv);

    // ---- positions
    public record Fix(Trip T, int I, Pos P, double Seg, double FromStart, double Odo, DateTime? LastMoved, bool Latest);

    /// <summary>All of a vehicle's positions in time order, with the distances the views need.</summary>
    public static List<Fix> Fixes(Vehicle v)
    {
        var all = new List<Fix>(); double odo = v.OdometerKm * 1000.0; DateTime? moved = null;
        foreach (var t in v.Trips)
        {
            double from = 0;
            for (int i = 0; i < t.Positions.Count; i++)
            {
                var p = t.Positions[i]; double seg = i == 0 ? 0 : Metres(t.Positions[i - 1], p);
                from += seg; odo += seg; if (p.Speed > 0) moved = p.At;
                all.Add(new Fix(t, i, p, seg, from, odo, moved, false));
            }
        }
        if (all.Count > 0) all[^1] = all[^1] with { Latest = true };
        return all;
    }

    /// <summary>17 trip start, 21 trip end, 64 exception, 18 moving, 23 stationary (first rule that fits).</summary>
    public static int PosType(Fix f) => f.I == 0 ? 17 : f.I == f.T.Positions.Count - 1 && f.T.Ended ? 21 : f.P.Exceptions.Length > 0 ? 64 : f.P.Speed > 0 ? 18 : 23;

    public object VehicleView(Vehicle v)
    {
        var last = Fixes(v).LastOrDefault();
        return new
        {
            VehicleID = v.ID, v.Registration, v.FleetNum, Address = last?.P.Address ?? "", PositionType = last is null ? 0 : PosType(last),
            Exception = string.Join(", ", last?.P.Exceptions.Select(ExcName) ?? []), v.Armed, Cameras = Cameras.Count(c => c.Vehicle == v.ID),
        };
    }

    public object PositionView(Fix f, int off) => new
    {
        DateTime = Loc(f.P.At, off), Longitude = f.P.Lon, Latitude = f.P.Lat, f.P.Speed, MaxSpeed = f.P.Limit, f.P.Address, f.P.Heading,
        Type = PosType(f), ExceptionIDs = f.P.Exceptions, LatestPos = f.Latest, f.P.GpsLock,
        Distances = new[] { (int)Math.Round(f.Seg), (int)Math.Round(f.FromStart) }, Odometer = (int)(f.Odo / 1000),
        dateLastMoved = f.LastMoved is DateTime m ? Ole(m, off) : (double?)null,
    };

    public object PositionsView(Vehicle v, IEnumerable<Fix> fixes, int off) => new
    {
        VehicleID = v.ID, Vehicle = VehicleView(v), v.Registration, v.FleetNum, VehiclePositions = fixes.Select(f => PositionView(f, off)).ToList(),
    };

    // ---- trips and scores
    public static string Display(DateTime start, DateTime? end, bool times) => times
        ? start.ToString("ddd dd MMM yyyy HH:mm", Inv) + " - " + (end?.ToString(end?.Date == start.Date ? "HH:mm" : "ddd dd MMM yyyy HH:mm", Inv) ?? "...")
        : start.ToString("ddd dd MMM yyyy", Inv) + " - " + (end?.ToString("ddd dd MMM yyyy", Inv) ?? "...");

    public record Tally(int Km, int MaxSpeed, int Road, int Max, int Movement, int Accel, int Brake, int Total, int Score);

    /// <summary>Score = 100 x penalty points / max(km, 50), points being the exception types' weights:
    /// lower is better (the app shows a happy face below 50, sad from 100).</summary>
    public Tally Score(IEnumerable<Trip> trips)
    {
        var list = trips.ToList(); var exc = list.SelectMany(t => t.Positions).SelectMany(p => p.Exceptions).ToList();
        double km = list.Sum(TripMetres) / 1000; int n(int type) => exc.Count(e => e == type);
        var points = exc.Sum(e => ExceptionTypes.FirstOrDefault(x => x.Type == e)?.Weight ?? 0);
        return new Tally((int)Math.Round(km), list.SelectMany(t => t.Positions).Select(p => p.Speed).DefaultIfEmpty(0).Max(),
            n(1), n(2), n(3), n(4), n(5), exc.Count, (int)Math.Round(100.0 * points / Math.Max(km, 50)));
    }

    public object TripView(Vehicle v, Trip t, int off, bool extra) => new
    {
        VehicleID = v.ID, TripID = Ole(t.Start(), off), TripStartDateTime = Loc(t.Start(), off), TripEndDateTime = t.Ended ? Loc(t.End(), off) : (DateTime?)null,
        Display = Display(Loc(t.Start(), off), t.Ended ? Loc(t.End(), off) : null, true), Score = extra ? Score([t]).Score : 0, IsBusPrivTrip = t.Business,
        FromAddress = extra ? t.Positions[0].Address : null, ToAddress = extra ? t.Positions[^1].Address : null,
    };

    /// <summary>ScoreViewModel. TripEndDT is an OLE date (the app reads it with an OLE converter that
    /// needs a float token and fails on null, so an open trip sends its latest position's time).</summary>
    public object ScoreView(Vehicle v, IEnumerable<Trip> trips, DateTime startUtc, DateTime endUtc, Trip? trip, int off)
    {
        var s = Score(trips);
        return new
        {
            Registration = v.RegFleet(), VehicleID = v.ID, TripID = trip is null ? 0 : Ole(trip.Start(), off), Trip = trip is not null,
            Start = Loc(startUtc, off), End = Loc(endUtc, off), TripStartDT = Loc(startUtc, off), TripEndDT = Ole(endUtc, off),
            TripDisplay = Display(Loc(startUtc, off), Loc(endUtc, off), trip is not null),
            Distance = s.Km, s.MaxSpeed, RoadSpeedExceeded = s.Road, MaxSpeedExceeded = s.Max, HarshMovements = s.Movement,
            HarshAccelerations = s.Accel, HarshBrakes = s.Brake, TotalExceptions = s.Total, s.Score,
        };
    }

    /// <summary>The week the app shows for a weekly alert: Monday 00:00 to Sunday 23:59:59 of the week
    /// before the alert's day, in the caller's zone (same rule as the app's ShowWeeklyBehaviour).</summary>
    public static (DateTime startUtc, DateTime endUtc) WeekBefore(DateTime utc, int off)
    {
        var d = Loc(utc, off).Date.AddDays(-7);
        while (d.DayOfWeek != DayOfWeek.Monday) d = d.AddDays(-1);
        return (DateTime.SpecifyKind(d.AddHours(-off), DateTimeKind.Utc), DateTime.SpecifyKind(d.AddDays(7).AddSeconds(-1).AddHours(-off), DateTimeKind.Utc));
    }

    public static IEnumerable<Trip> TripsIn(Vehicle v, DateTime startUtc, DateTime endUtc) => v.Trips.Where(t => t.Start() >= startUtc && t.Start() <= endUtc);

    // ---- alerts
    /// <summary>Exception alerts: their type, NotifType 0. General message: type 0, NotifType 1.
    /// Weekly score: type 0, NotifType 2, with the score computed for the week before.</summary>
    public object AlertView(Alert a, Vehicle v, int off)
    {
        var f = a.Type == 0 ? null : Fixes(v).FirstOrDefault(x => Near(x.P.At, a.At) && x.P.Exceptions.Contains(a.Type));
        string subject = a.Subject, body = a.Body, evt = a.Type == 0 ? a.Subject : ExcName(a.Type);
        if (a.Type != 0) { subject = subject != "" ? subject : $"{evt} - {v.RegFleet()}"; body = body != "" ? body : f is null ? evt : $"{evt} at {f.P.Address}: {f.P.Speed} km/h (limit {f.P.Limit} km/h)"; }
        else if (a.Notif == 2)
        {
            var (ws, we) = WeekBefore(a.At, off); var s = Score(TripsIn(v, ws, we));
            subject = subject != "" ? subject : "Weekly driving score"; evt = subject;
            body = $"{v.RegFleet()} scored {s.Score} for {Display(Loc(ws, off), Loc(we, off), false)}: {s.Km} km, {s.Total} exceptions.";
        }
        return new
        {
            VehicleID = v.ID, v.Registration, ExceptionType = a.Type, EventName = evt, ExceptionID = Ole(a.At, off),
            Position = f is null ? "" : $"{Wkt(f.P.Lat)}, {Wkt(f.P.Lon)}", Address = f?.P.Address ?? "", TripID = f is null ? 0 : Ole(f.T.Start(), off),
            DateTime = Loc(a.At, off), Subject = subject, Body = body, NotifType = a.Type != 0 ? 0 : a.Notif, ProductID = ProductOf(v),
        };
    }

    // ---- cameras
    /// <summary>Minutes since the camera last reported (null if never). A camera with a heartbeat keeps
    /// reporting every HeartbeatMinutes while the server runs, so it stays online.</summary>
    public static long? MinutesLastReported(Camera c, DateTime now)
    {
        if (c.LastReport is not DateTime t) return null;
        var age = now - t; if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        if (c.HeartbeatMinutes > 0) age = TimeSpan.FromTicks(age.Ticks % TimeSpan.FromMinutes(c.HeartbeatMinutes).Ticks);
        return (long)age.TotalMinutes;
    }

    public object FramesView(Camera c, IEnumerable<Frame> frames, int off) => new
    {
        CameraID = c.ID, CameraName = c.Name, MinutesLastReported = MinutesLastReported(c, DateTime.UtcNow),
        Frames = frames.OrderBy(f => f.At).Select(f => new { DateTime = Loc(f.At, off), f.FrameNumber, ImageData = f.Image }).ToList(),
    };

    public object RequestView(CameraRequest r, int off) => new
    {
        r.ID, CameraID = r.Camera, DateTimeStart = Loc(r.At, off), DateTimeEnd = Loc(r.At, off), ExceptionType = 0, ExceptionDT = Ole(r.At, off),
        r.Status, MinutesLastReported = MinutesLastReported(Cameras.First(c => c.ID == r.Camera), DateTime.UtcNow),
    };

    // ---- communicator
    public Member? MemberById(long id) => Groups.SelectMany(g => g.Members).FirstOrDefault(m => m.ID == id);
    public Vehicle? VehicleById(int id) => Vehicles.FirstOrDefault(v => v.ID == id);
    public string MemberName(Member m) => m.User is not null ? UserByName(m.User)?.Name ?? m.User : VehicleById(m.Vehicle)?.RegFleet() ?? $"Communicator {m.Communicator}";
    public static int MemberType(Member m) => m.User is not null ? 1 : 2;

    public object MemberView(Member m)
    {
        var v = VehicleById(m.Vehicle);
        return new
        {
            MemberId = m.ID, DisplayName = MemberName(m), TypeId = m.User is not null ? UserByName(m.User)?.UserID ?? 0 : m.Communicator,
            Username = m.User, Registration = v?.Registration, FleetNum = v?.FleetNum, CommunicatorId = m.Communicator, VehicleId = m.Vehicle, Type = MemberType(m),
        };
    }

    public object RecipientView(Message msg, Recipient r, int off)
    {
        var m = MemberById(r.Member);
        return new { r.ID, CommsData_ID = msg.ID, CommsGroupMember_ID = r.Member, Datetime = Loc(r.At, off), r.Status, MemberType = m is null ? 0 : MemberType(m), Name = m is null ? "" : MemberName(m) };
    }

    public object MessageView(Message m, bool data, int off)
    {
        var w = Wav(m.Wav);
        return new
        {
            m.ID, Data = data ? m.Wav : null, Datetime = Loc(m.At, off), Type = 1, m.TypeOf, IsCorrupt = m.Corrupt || w.Corrupt,
            Duration = m.Corrupt || w.Corrupt ? 0 : w.Seconds, Recipients = m.Recipients.Select(r => RecipientView(m, r, off)).ToList(),
        };
    }

    /// <summary>Reads a RIFF/WAVE header: IsWav needs RIFF, WAVE and a fmt chunk before the data chunk;
    /// Corrupt when the data chunk is missing or runs past the end. Seconds = data bytes / byte rate, rounded up.</summary>
    public static (bool IsWav, int Seconds, bool Corrupt) Wav(byte[] b)
    {
        string Tag(int at) => Encoding.ASCII.GetString(b, at, 4);
        if (b.Length < 12 || Tag(0) != "RIFF" || Tag(8) != "WAVE") return (false, 0, true);
        int rate = 0;
        for (int p = 12; p + 8 <= b.Length;)
        {
            int len = BitConverter.ToInt32(b, p + 4);
            if (Tag(p) == "fmt " && p + 20 <= b.Length) rate = BitConverter.ToInt32(b, p + 16);
            if (Tag(p) == "data") return (rate > 0, rate > 0 && len > 0 ? (int)Math.Ceiling(len / (double)rate) : 0, rate <= 0 || len < 0 || p + 8L + len > b.Length);
            if (len < 0) break;
            p += 8 + len + (len & 1);
        }
        return (rate > 0, 0, true);
    }
}
