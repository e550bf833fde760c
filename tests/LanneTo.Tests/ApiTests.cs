/*
 * Exercises ApiHelper directly against a running server, one test per area: sign-in and passwords,
 * vehicles and trips, positions, settings, areas, cameras, device registration and the
 * communicator, and last how failed requests come back. Each test starts with SignIn, which starts
 * the app, logs in, selects the first product and stores the user in User.Current before any call
 * is made. Tests that flip a vehicle flag, a setting or a password set it back before they end, so
 * other tests still see the seeded values. ServerState reads the server's state as JSON, for
 * effects that no ApiHelper call can read back.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using LanneTo.Helper;
using LanneTo.Helpers;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LanneTo.Tests
{
    /// <summary>
    /// ApiHelper against the running API stand-in, one test an area, then its error paths.
    /// </summary>
    public class ApiTests
    {
        /// <summary>
        /// Blocks on LoginAsync through Result rather than awaiting it. When the login fails,
        /// Products is empty and indexing it throws, so a wrong user name or password fails the
        /// test here. The return value is the same shared ApiHelper.Current on every call.
        /// </summary>
        static ApiHelper SignIn(string userName = "demo", string password = "demo123")
        {
            TestApp.Start();
            var user = ApiHelper.Current.LoginAsync(userName, password, "Android 13", "test", false, false).Result;
            // The first product is selected the way a user would pick it, and the user is then
            // stored in User.Current.
            user.Product = user.Products[0];
            User.Current = user;
            return ApiHelper.Current;
        }

        /// <summary>
        /// ChangePasswordAsync answers with an object that has a "result" property, which is read
        /// here by reflection. If the answer has no such property, GetProperty returns null and the
        /// GetValue call throws.
        /// </summary>
        static string Result(object answer) => (string)answer.GetType().GetProperty("result").GetValue(answer);

        /// <summary>
        /// Uses its own HttpClient, outside ApiHelper, and blocks on the response before parsing
        /// it.
        /// </summary>
        static JObject ServerState() => JObject.Parse(new HttpClient().GetStringAsync("https://api.sellalialive.example/StandIn/State").Result);

        [Fact]
        public async Task UserSignsInChangesPasswordAndAsksForANewOne()
        {
            var api = SignIn("fleet", "fleet123");
            // fleet has two products, 51 and 60, in that order, and web access level 2.
            Assert.Equal(new[] { "51", "60" }, User.Current.Products.Select(p => p.ProductID));
            Assert.False(string.IsNullOrEmpty(User.Current.UserToken));
            Assert.Equal(2, await api.GetUserWebAccessLevel());

            // A wrong current password gives "error" and leaves the password as it was. The right
            // one gives "ok", and a login with the new password then proves that the change took
            // effect.
            Assert.Equal("error", Result(await api.ChangePasswordAsync("fleet", "wrong", "new-one", "new-one")));
            Assert.Equal("ok", Result(await api.ChangePasswordAsync("fleet", "fleet123", "new-one", "new-one")));
            Assert.NotEmpty((await api.LoginAsync("fleet", "new-one", "Android 13", "test", false, false)).Products);
            // Sets the original password back so that later sign-ins as fleet still work. The
            // answer is not checked.
            await ApiHelper.Current.ChangePasswordAsync("fleet", "new-one", "fleet123", "fleet123");

            // Unlike ChangePasswordAsync, this answer has a typed Result, so no reflection is
            // needed. An unknown user name gives "error".
            Assert.Equal("ok", (await api.ForgotPasswordAsync("demo")).Result);
            Assert.Equal("error", (await api.ForgotPasswordAsync("nobody")).Result);
        }

        [Fact]
        public async Task VehiclesAreFilteredArmedAndScored()
        {
            var api = SignIn();
            // demo sees exactly one department, and it holds three vehicles.
            var department = Assert.Single(await api.GetDepartmentsAsync());
            Assert.Equal(3, (await api.GetVehiclesAsync(department.DepartmentID)).Count);
            // The third argument is search text, which narrows the list to the single vehicle
            // 1002.
            Assert.Equal(new[] { 1002 }, (await api.GetVehiclesAsync(department.DepartmentID, null, "202-d")).Select(v => v.VehicleID));

            // A vehicle ID as the second argument returns just that vehicle. Its Armed flag is
            // toggled, read back, and then restored on the next lines.
            var armed = (await api.GetVehiclesAsync(department.DepartmentID, 1001)).Single().Armed;
            await api.ArmVehicleAsync(1001, !armed);
            Assert.Equal(!armed, (await api.GetVehiclesAsync(department.DepartmentID, 1001)).Single().Armed);
            await api.ArmVehicleAsync(1001, armed);

            var trips = await api.GetTripsAsync(1001, "GP 101-ABC");
            Assert.Equal(3, trips.Count);
            Assert.Contains(await api.GetVehicleExceptionTypes(1001), t => t.Type == 2 && t.Name == "Max speed exceeded");
            Assert.Equal(3, (await api.GetAlertsAsync("demo")).Count);
            Assert.All(await api.GetVehicleAlertsAsync("demo", 1001, "60"), a => Assert.Equal(1001, a.VehicleID));

            // The second trip by ID is the one with exceptions. GetTripScore must agree with the
            // score in the trip list and count four exceptions.
            var worst = trips.OrderBy(t => t.TripID).ElementAt(1);
            var score = await api.GetTripScore(1001, worst.TripID);
            Assert.Equal(worst.Score, score.Score);
            Assert.Equal(4, score.TotalExceptions);
            // The range ends at the last second of its final day, so the whole day is included. A
            // range that covers the trip must count at least that trip's exceptions.
            var week = await api.GetRangeScore(1001, new DateTime(2026, 11, 30), new DateTime(2026, 12, 6, 23, 59, 59));
            Assert.True(week.Score > 0 && week.TotalExceptions >= score.TotalExceptions);
        }

        [Fact]
        public async Task PositionsComeForLatestTripAlertAndSeveralVehicles()
        {
            var api = SignIn();
            // One vehicle with one position, flagged as the latest. Its label is the registration
            // followed by the fleet number in parentheses.
            var latest = Assert.Single(Assert.Single(await api.GetVehicleLatestPositionsAsync(1001)).VehiclePositions);
            Assert.True(latest.LatestPos);
            Assert.Equal("GP 101-ABC (T1)", latest.RegistrationFleetNum);

            // An empty registration still returns the vehicle's trips.
            var trip = (await api.GetTripsAsync(1001, "")).OrderBy(t => t.TripID).ElementAt(1);
            var positions = Assert.Single(await api.GetTripPositionsAsync(1001, trip.TripID)).VehiclePositions;
            Assert.Equal(6, positions.Count);
            // The six positions of the second trip must already arrive in time order.
            Assert.Equal(positions.OrderBy(p => p.DateTime), positions);

            var alert = (await api.GetAlertsAsync("demo")).First(a => a.ExceptionType == 2);
            // For an alert of exception type 2, at least one returned position carries that
            // exception ID.
            Assert.Contains(Assert.Single(await api.GetAlertPositionsAsync(1001, alert.TripID, alert.ExceptionID, 2)).VehiclePositions, p => p.ExceptionIDs.Contains(2));
            // The order of the vehicles is not relied on, so the IDs are sorted before they are
            // compared.
            Assert.Equal(new[] { 1001, 1002 }, (await api.GetMultiVehiclePositionsAsync(new() { 1001, 1002 })).Select(v => v.VehicleID).OrderBy(id => id));
        }

        [Fact]
        public async Task SettingsInfoAndBusinessPrivateAreKept()
        {
            var api = SignIn();
            var settings = await api.GetVehicleSettingsAsync("demo", 1001);
            // Flips TripScore while keeping Business, checks the saved value, then saves the
            // original again.
            await api.SaveVehicleSettingsAsync("demo", 1001, !settings.TripScore, settings.Business);
            Assert.Equal(!settings.TripScore, (await api.GetVehicleSettingsAsync("demo", 1001)).TripScore);
            await api.SaveVehicleSettingsAsync("demo", 1001, settings.TripScore, settings.Business);
            Assert.Equal(("Toyota", "White"), ((await api.GetVehicleModelInfoAsync("demo", 1001)).Make, (await api.GetVehicleModelInfoAsync("demo", 1001)).Colour));

            var trip = (await api.GetTripsAsync(1001, "")).First();
            // IsBusPrivTrip reads 2 after the trip is set private and 1 after it is set to
            // business.
            await api.SetPrivateTrip(1001, trip.TripID);
            Assert.Equal(2, (await api.GetTripsAsync(1001, "")).First(t => t.TripID == trip.TripID).IsBusPrivTrip);
            await api.SetBusinessTrip(1001, trip.TripID);
            Assert.Equal(1, (await api.GetTripsAsync(1001, "")).First(t => t.TripID == trip.TripID).IsBusPrivTrip);
            // Saving shows a "Saved" toast, which TestApp.Dialogs records.
            Assert.Contains("Toast: Saved", TestApp.Dialogs.Shown);
        }

        [Fact]
        public async Task AreasAreParsedAndAWaypointAddsOne()
        {
            var api = SignIn();
            var areas = (await api.GetAreasAsync(1001)).Areas;
            // Category 10 areas are polygons, so at least four points are expected.
            Assert.Contains(areas, a => a.CategoryID == 10 && a.Points.Count >= 4);

            // A point text with a radius of 200 saves and returns true. Text that is not a point
            // returns false, and the count check below confirms it added no area.
            Assert.True(await api.SaveWaypointAreaFromPoint(1001, "Client gate", "POINT(28.0567 -26.1076)", 200));
            Assert.False(await api.SaveWaypointAreaFromPoint(1001, "Nowhere", "not a point", 200));
            var added = (await api.GetAreasAsync(1001)).Areas.Last();
            // The new waypoint area comes last, with category 11, and the list grows by exactly
            // one.
            Assert.Equal(("Client gate", 11, areas.Count + 1), (added.Name, added.CategoryID, (await api.GetAreasAsync(1001)).Areas.Count));
        }

        [Fact]
        public async Task ACameraRequestYieldsANewFrame()
        {
            var api = SignIn();
            var cameras = await api.GetVehicleCamerasAsync(1001);
            // Sorted by ID, the first camera is online and the second offline.
            Assert.Equal(new[] { false, true }, cameras.OrderBy(c => c.ID).Select(c => c.IsOffline));

            var request = await api.CreateLatestRequestAsync(501);
            Assert.Equal(CameraRequestStatus.Pending, request.Status);
            CameraRequestViewModel answer;
            // Polls every 500 ms while the request is still Pending. There is no time limit, so a
            // request that stays pending keeps the test waiting.
            while ((answer = await api.GetCameraRequestAsync(request.ID)).Status == CameraRequestStatus.Pending)
                await Task.Delay(500);
            Assert.Equal(CameraRequestStatus.Successful, answer.Status);

            var frame = Assert.Single((await api.GetLatestCameraFrameAsync(request.ID)).Frames);
            // The frame of the request is also the camera's last stored frame.
            Assert.Equal(frame.DateTime, (await api.GetLastStoredCameraFrameAsync(501)).Frames.Single().DateTime);
            // This ten-second window holds exactly two frames of the first camera.
            Assert.Equal(2, (await api.GetCameraFramesAsync(cameras[0], new DateTime(2026, 12, 2, 15, 30, 0), new DateTime(2026, 12, 2, 15, 30, 10))).Frames.Count);
        }

        [Fact]
        public async Task TheDeviceIsRegisteredAndTheLatestVersionRead()
        {
            var api = SignIn();
            // A fresh Guid makes the token unique, so the search in the server's state cannot
            // match a registration left by an earlier run.
            var token = "token-" + Guid.NewGuid();
            await api.SaveNotificationRegistrationTokenAsync(token, "demo", "10");

            Assert.Contains(ServerState()["Devices"], d => d.ToString().Contains(token));
            Assert.Equal("1.4.2", await api.GetLatestAppVersion());

            // A user name that URL encoding changes reaches the server as it is.
            api = SignIn("desk@sellalialive.example", "desk123");
            await api.SaveNotificationRegistrationTokenAsync(token, "desk@sellalialive.example", "10");
            // The stored device must show "desk@" literally, not in percent-encoded form.
            Assert.Contains(ServerState()["Devices"], d => d.ToString().Contains(token) && d.ToString().Contains("desk@"));
        }

        [Fact]
        public async Task CommunicatorMessagesAreSentReadAndRemoved()
        {
            var api = SignIn();
            var group = Assert.Single(await api.GetCommsGroupsAsync("demo"));
            var messages = (await api.GetMessagesByGroupID(group.ID, true)).Messages;
            // Messages come oldest first, and at least one of them is marked corrupt.
            Assert.Equal(messages.OrderBy(m => m.Datetime), messages);
            Assert.Contains(messages, m => m.IsCorrupt);

            // 1600 zero bytes of 16-bit mono audio at 8000 Hz are 800 samples, which is 0.1 s of
            // silence behind a WAV header.
            var wav = WaveHeader.WriteWaveHeaderToStream(new byte[1600], 8000, 16, 1);
            var sent = await api.SendAudio(new SendAudioBody { Audio = Convert.ToBase64String(wav), SenderCommsGroupMemberID = (int)group.MemberID, CommsGroupID = (int)group.ID });
            // The audio read back by its ID has the same bytes that were sent.
            Assert.Equal(wav, (await api.GetCommsDataByID(sent.CommsData_ID)).Data);
            var rows = (await api.GetMessageStatuses(new[] { sent.CommsData_ID }))[sent.CommsData_ID];
            // Picks a recipient row that is not the sender, then checks that its ID leads back to
            // the group.
            var other = rows.First(r => r.Status != CommsRecipientDBModel.RecipientStatus.SENDER);
            Assert.Equal(group.ID, (await api.GetGroupDetailsFromReceipientID(other.ID)).CommsGroup_ID);

            await api.MarkAsRead(other.CommsGroupMember_ID, sent.CommsData_ID);
            Assert.Equal(CommsRecipientDBModel.RecipientStatus.READ, (await api.GetMessageStatuses(new[] { sent.CommsData_ID }))[sent.CommsData_ID].First(r => r.ID == other.ID).Status);
            // The message is removed using the sender's member ID, and it then drops out of the
            // group's message list.
            await api.MarkAsRemoved(group.MemberID, sent.CommsData_ID);
            Assert.DoesNotContain((await api.GetMessagesByGroupID(group.ID, false)).Messages, m => m.ID == sent.CommsData_ID);

            // The group's single VEHCOMM member is the communicator used for the auto-comm,
            // comms-request and listen-in calls.
            var communicator = (await api.GetGroupMembers(group.ID)).Single(m => m.Type == CommsGroupMemberDbModel.MemberType.VEHCOMM);
            Assert.True(await api.CheckIfAutoCommActive(communicator.MemberId));
            Assert.True(await api.CreateCommsRequest(group.MemberID, communicator.MemberId));
            Assert.NotEqual(Models.CommsRequestModel.CommsRequestStatus.NOT_SENT, await api.GetCommsRequestMessageStatus(group.MemberID, communicator.MemberId));
            Assert.True(await api.CheckIfListenInActive(group.MemberID, communicator.MemberId));
        }

        [Fact]
        public async Task AWrongPasswordGivesAUserWithNoProducts()
        {
            TestApp.Start();
            // A wrong password does not throw. The user comes back with no products and no token.
            var user = await ApiHelper.Current.LoginAsync("demo", "wrong", "Android 13", "test", false, false);

            Assert.Empty(user.Products);
            Assert.Null(user.UserToken);
        }

        [Fact]
        public async Task ClientAndServerErrorsGiveNullAndAToast()
        {
            var api = SignIn();

            // An unknown vehicle gives null and a toast for a request that could not be completed.
            // Shown.Last is the most recent toast.
            Assert.Null(await api.GetVehicleSettingsAsync("demo", 999999));
            Assert.Equal("Toast: The request could not be completed", TestApp.Dialogs.Shown.Last());

            // Reading the data of a corrupt message fails on the server side, which gives null
            // data and a different toast.
            var corrupt = (await api.GetMessagesByGroupID(301, false)).Messages.First(m => m.IsCorrupt);
            Assert.Null((await api.GetCommsDataByID(corrupt.ID)).Data);
            Assert.Equal("Toast: The server could not complete the request", TestApp.Dialogs.Shown.Last());
        }
    }
}
