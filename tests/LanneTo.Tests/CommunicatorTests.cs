/*
 * Drives the communicator screen: listing a group's voice messages, recording and sending one,
 * playback with the slider, saving and deleting, the recipient status popup, and listen-in, plus
 * the platform audio player and recorder on their own. OpenGroup signs in, opens the communicator
 * branch and group 301, and waits until messages are listed and no loading dialog is showing. The
 * helpers below walk the page's layout by fixed child index, so they break if that layout is
 * rearranged. Effects on the server are read back through ApiHelper or, via ServerMessage, from
 * the server's state JSON. Eventually polls for changes that reach the server only later.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Android.StandIn;
using LanneTo.Helper;
using LanneTo.Helpers;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using LanneTo.Pages;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;
using static LanneTo.Tests.TestApp;
using Device = Android.StandIn.Device;

namespace LanneTo.Tests
{
    public class CommunicatorTests
    {
        static CommunicatorPage OpenGroup(string userName = "demo", string password = "demo123")
        {
            // fleet signs in step by step and picks its second product, while other users go
            // through SignedIn.
            if (userName == "fleet")
            {
                Start();
                Login(userName, password);
                PickProduct(1);
            }
            else
                SignedIn(userName, password);
            WaitFor(() => Rows<RootMenuItem>().Any(r => r.Action == "Communicator"), "the communicator branch");
            TapRow(Root("Communicator"));
            WaitFor(() => Rows<GroupModel>().Any(g => g.ID == 301), "the group");
            TapRow(Rows<GroupModel>().Single(g => g.ID == 301));
            WaitFor(() => Page<CommunicatorPage>() != null, "the communicator");
            var page = Page<CommunicatorPage>();
            WaitFor(() => Messages(page).Count > 0 && !Dialogs.IsLoading, "the messages");
            return page;
        }

        /// <summary>
        /// page.Content is an AbsoluteLayout. Its first child is a StackLayout that holds the
        /// message ListView first and the button grid second, and its second child is the status
        /// popup.
        /// </summary>
        static ListView List(CommunicatorPage page) => Main(() => (ListView)((StackLayout)((AbsoluteLayout)page.Content).Children[0]).Children[0]);

        /// <summary>
        /// Copies ItemsSource on the main thread, in display order.
        /// </summary>
        static System.Collections.Generic.List<VoicePost> Messages(CommunicatorPage page) => Main(() => ((System.Collections.Generic.IEnumerable<VoicePost>)List(page).ItemsSource).ToList());

        /// <summary>
        /// The views of the message's row.
        /// </summary>
        static Grid Row(CommunicatorPage page, VoicePost post) => Main(() =>
        {
            // Takes the templated cell at the message's index. Its view nests as Frame, then
            // SwipeView, then the row's Grid.
            var cell = (ViewCell)((ITemplatedItemsView<Cell>)List(page)).TemplatedItems[Messages(page).IndexOf(post)];
            return (Grid)((SwipeView)((Frame)cell.View).Content).Content;
        });

        /// <summary>
        /// A text of null picks the one button that is none of "Listen In", "Cancel" and "Listen",
        /// which is the hold-to-speak button. Single throws if there is not exactly one match.
        /// </summary>
        static Button Button(CommunicatorPage page, string text) => Main(() => ((Grid)((StackLayout)((AbsoluteLayout)page.Content).Children[0]).Children[1]).Children.OfType<Button>().Single(b => b.Text == text || text == null && b.Text != "Listen In" && b.Text != "Cancel" && b.Text != "Listen"));

        static ContentView Popup(CommunicatorPage page) => Main(() => (ContentView)((AbsoluteLayout)page.Content).Children[1]);

        /// <summary>
        /// Finds the message by ID in the server's state. The message must exist, or Single throws.
        /// </summary>
        static JToken ServerMessage(long id) => JObject.Parse(new HttpClient().GetStringAsync("https://api.sellalialive.example/StandIn/State").Result)["Messages"].Single(m => (long)m["ID"] == id);

        [Fact]
        public void MessagesAreListedOldestFirstWithSenderLengthAndStatus()
        {
            var page = OpenGroup();
            var messages = Messages(page);

            // Listing order must equal ordering by datetime. 4001 is a one-second message from
            // Fleet Manager with a status icon, and 4003 is corrupt, so it shows its notice in
            // place of the player.
            Assert.Equal(messages.OrderBy(m => m.datetime).Select(m => m.dataID), messages.Select(m => m.dataID));
            var first = messages.First(m => m.dataID == 4001);
            Assert.Equal(("Fleet Manager", "0:01", true), (first.sender, first.duration, first.statusImage != null));
            Assert.True(messages.Single(m => m.dataID == 4003).ShowCorruptMessage);
            Assert.False(messages.Single(m => m.dataID == 4003).ShowElement);
        }

        [Fact]
        public void OpeningFromANotificationBringsThatMessageIntoView()
        {
            var controller = SignedIn();
            // Handling the notification opens the communicator on its own, and the list must then
            // scroll message 4001 into view.
            Main(() => controller.HandleNotification(new NotificationPayload("60", 1001, "New message", "", 0, 0, 0, 0, 0, 10, 5002)));

            WaitFor(() => Page<CommunicatorPage>() != null && Messages(Page<CommunicatorPage>()).Count > 0, "the communicator");
            var page = Page<CommunicatorPage>();
            WaitFor(() => (Screen.ScrolledTo(List(page)) as VoicePost)?.dataID == 4001, "message 4001 in view");
        }

        [Fact]
        public void HoldingRecordsAndReleasingSendsTheRecordingAsAWav()
        {
            var page = OpenGroup();
            var before = Messages(page).Count;
            Main(() => Button(page, null).SendPressed());
            // The counter reaching "0:01" means at least a second was recorded before the release.
            WaitFor(() => page.CounterText == "0:01", "the counter", 5000);
            Main(() => Button(page, null).SendReleased());

            WaitFor(() => Messages(page).Count == before + 1, "the sent message");
            var sent = Messages(page).Last();
            Assert.Equal(("demo", "Hold to Speak"), (sent.sender, page.CounterText));
            var wav = Convert.FromBase64String((string)ServerMessage(sent.dataID)["Wav"]);
            var header = WaveHeader.FromBytes(wav);
            // The 44-byte header states 8000 Hz, 16-bit and mono. The data size at offset 40
            // equals the bytes after the header, and at 16000 bytes per second the 16000 to 48000
            // bytes mean one to three seconds.
            Assert.Equal((8000, (ushort)16, (ushort)1), (header.SampleRate, header.BitDepth, header.Channels));
            Assert.Equal(wav.Length - 44, BitConverter.ToInt32(wav, 40));
            Assert.InRange(wav.Length - 44, 16000, 16000 * 3);
        }

        [Fact]
        public void WithoutTheMicrophoneAReleaseSendsNothing()
        {
            var page = OpenGroup();
            // Every permission except the microphone is granted. Pressing then shows an alert, and
            // the release after it must send nothing.
            Device.PermissionAnswer = p => p != "android.permission.RECORD_AUDIO";
            var before = Messages(page).Count;

            Main(() => Button(page, null).SendPressed());
            AnswerAlert("Please allow the microphone to record a message");
            Main(() => Button(page, null).SendReleased());
            // Gives a message sent by mistake time to appear before the count is checked.
            Thread.Sleep(300);
            Assert.Equal(before, Messages(page).Count);
        }

        [Fact]
        public void PlayingFetchesTheAudioMovesTheSliderPausesSeeksAndMarksItRead()
        {
            // fleet leaves a four-second message in the group for demo.
            Start();
            var fleet = ApiHelper.Current.LoginAsync("fleet", "fleet123", "Android 13", "test", false, false).Result;
            fleet.Product = fleet.Products[0];
            User.Current = fleet;
            // 4 × 16000 bytes at 16000 bytes per second make four seconds of audio, sent as member
            // 3012 into group 301.
            var wav = WaveHeader.WriteWaveHeaderToStream(new byte[4 * 16000], 8000, 16, 1);
            var id = ApiHelper.Current.SendAudio(new SendAudioBody { Audio = Convert.ToBase64String(wav), SenderCommsGroupMemberID = 3012, CommsGroupID = 301 }).Result.CommsData_ID;

            var page = OpenGroup();
            var post = Messages(page).Single(m => m.dataID == id);
            // Data is null until playback, which fetches it.
            Assert.Null(post.data);
            var row = Row(page, post);
            var play = Main(() => row.Children.OfType<Xamarin.Forms.ImageButton>().Single());
            Main(() => ((IButtonController)play).SendClicked());
            // Waits until at least one second has played and the timer shows the slider value as
            // m:ss.
            WaitFor(() => post.SliderValue >= 1 && post.TimerText == Main(() => TimeSpan.FromSeconds(post.SliderValue).ToString(@"m\:ss")), "the slider and timer to move", 8000);
            Assert.Equal(wav, post.data);
            // Playing marks the message read for demo's member, 3011, on the server.
            Eventually(() => (int)ServerMessage(id)["Recipients"].Single(r => (long)r["Member"] == 3011)["Status"] == (int)CommsRecipientDBModel.RecipientStatus.READ, "the message read on the server");

            // A second click on the play button pauses.
            Main(() => ((IButtonController)play).SendClicked());
            Assert.False(post.isPlaying);

            // A row made afresh for the message paused past the first second keeps its place.
            Main(() => post.SliderValue = 3);
            Assert.Equal((3.0, 3.0), Main(() =>
            {
                var cell = (ViewCell)List(page).ItemTemplate.CreateContent();
                cell.BindingContext = post;
                return (((Grid)((SwipeView)((Frame)cell.View).Content).Content).Children.OfType<Slider>().Single().Value, post.SliderValue);
            }));
            var slider = Main(() => row.Children.OfType<Slider>().Single());
            // Completing a drag to 3 resumes playback from 0:03.
            Main(() => { slider.Value = 3; ((ISliderController)slider).SendDragCompleted(); });
            Assert.Equal((true, "0:03"), (post.isPlaying, post.TimerText));
            // From the third second the four-second message ends within about a second.
            WaitFor(() => !post.isPlaying, "the end after the seek", 2500);

            // Playing again and then leaving the page tells the server that playback stopped.
            Main(() => ((IButtonController)play).SendClicked());
            Main(() => App.MainController.MapPage.Navigation.PopAsync());
            Eventually(() => (string)ServerMessage(id)["LastUpdate"] == "play/stop", "the stop told to the server");
        }

        [Fact]
        public void ThePlayerReportsEachSecondOnceHoweverOftenPlaybackStarts()
        {
            Start();
            // A new player instance records the time of each PositionChanged report. Pausing and
            // resuming straight away must not make it report twice per tick.
            var player = Main(() => DependencyService.Get<LanneTo.Dependencies.IAudioPlayer>(DependencyFetchTarget.NewInstance));
            var reports = new System.Collections.Concurrent.ConcurrentQueue<DateTime>();
            player.PositionChanged += (s, e) => reports.Enqueue(DateTime.UtcNow);

            Main(() => player.PlayAudioFile(WaveHeader.WriteWaveHeaderToStream(new byte[4 * 16000], 8000, 16, 1)));
            WaitFor(() => player.IsPlaying(), "the playback");
            Main(() => { player.Pause(); player.ResumePlay(); });
            Thread.Sleep(2500);
            Main(() => player.Stop());

            var times = reports.ToArray();
            // 2.5 s of playback should give at least two reports, each more than 500 ms after the
            // one before.
            Assert.True(times.Length >= 2);
            Assert.All(times.Skip(1).Zip(times, (later, earlier) => later - earlier), gap => Assert.True(gap.TotalMilliseconds > 500, "two reports in one tick"));
        }

        [Fact]
        public void AMicrophoneThatCannotBeUsedRecordsNothingAndStopsCleanly()
        {
            Start();
            // RECORD_AUDIO has not been granted, so recording neither starts nor throws, and
            // StopRecording returns null.
            Assert.DoesNotContain("android.permission.RECORD_AUDIO", Device.GrantedPermissions);
            var recorder = Main(() => DependencyService.Get<LanneTo.Dependencies.IAudioRecorder>(DependencyFetchTarget.NewInstance));

            Main(() => recorder.RecordAudio());
            Assert.False(Main(() => recorder.IsRecording()));
            Assert.Null(Main(() => recorder.StopRecording()));
        }

        [Fact]
        public void SavingWritesTheAudioAndDeletingRemovesAMessage()
        {
            var page = OpenGroup();
            var post = Messages(page).Single(m => m.dataID == 4001);
            // Tapping the row's first frame saves the audio as the only WAV file under Pictures.
            Main(() => Tap(Row(page, post).Children.OfType<Frame>().First().Content));
            AnswerAlert("Message saved to the device");
            Assert.Single(Directory.GetFiles(Path.Combine(Device.StorageRoot, "Pictures"), "*.wav"));

            // Deletes one fresh message per pass: first by tapping the row's last frame, then
            // through the swipe item. Each pass sends the message as 3011 and reopens the group,
            // waiting for a new page that lists it.
            foreach (var swipe in new[] { false, true })
            {
                var wav = WaveHeader.WriteWaveHeaderToStream(new byte[1600], 8000, 16, 1);
                var id = ApiHelper.Current.SendAudio(new SendAudioBody { Audio = Convert.ToBase64String(wav), SenderCommsGroupMemberID = 3011, CommsGroupID = 301 }).Result.CommsData_ID;
                Main(() => App.MainController.MapPage.Navigation.PopAsync());
                TapRow(Rows<GroupModel>().Single(g => g.ID == 301));
                WaitFor(() => Page<CommunicatorPage>() != page && Page<CommunicatorPage>() != null && Messages(Page<CommunicatorPage>()).Any(m => m.dataID == id), "the new message");
                page = Page<CommunicatorPage>();
                var row = Row(page, Messages(page).Single(m => m.dataID == id));
                if (swipe)
                    Main(() => ((SwipeView)row.Parent).RightItems.OfType<SwipeItem>().Single().OnInvoked());
                else
                    Main(() => Tap(row.Children.OfType<Frame>().Last().Content));
                WaitFor(() => Messages(page).All(m => m.dataID != id), "the message off the list");
                Eventually(() => ApiHelper.Current.GetMessagesByGroupID(301, false).Result.Messages.All(m => m.ID != id), "the message removed on the server");
            }
        }

        [Fact]
        public void TheStatusPopupListsTheRecipientsAndATapOutsideClosesIt()
        {
            var page = OpenGroup();
            var post = Messages(page).Single(m => m.dataID == 4001);
            // The row's only Button opens the status popup. Its recipients read READ and then
            // DELIVERED, and a tap on the popup hides it.
            Main(() => ((IButtonController)Row(page, post).Children.OfType<Button>().Single()).SendClicked());

            WaitFor(() => Popup(page).IsVisible, "the popup");
            var recipients = Main(() => ((System.Collections.Generic.IEnumerable<RecipientModel>)((ListView)((StackLayout)Popup(page).Content).Children[0]).ItemsSource).ToList());
            Assert.Equal(new[] { CommsRecipientDBModel.RecipientStatus.READ, CommsRecipientDBModel.RecipientStatus.DELIVERED }, recipients.Select(r => r.Status));
            Main(() => Tap(Popup(page)));
            Assert.False(Main(() => Popup(page).IsVisible));
        }

        [Fact]
        public void AUserAllowedToListenInStartsAndCancelsIt()
        {
            // fleet's member 3012 may listen in on communicator 3013. The counter reads
            // "Listening" until Cancel, and the button afterwards reads "Listen".
            var page = OpenGroup("fleet", "fleet123");
            WaitFor(() => !Dialogs.IsLoading, "the group's communicator");
            Main(() => ((IButtonController)Button(page, "Listen In")).SendClicked());

            Assert.Equal("Listening", page.CounterText);
            Eventually(() => ApiHelper.Current.CheckIfListenInActive(3012, 3013).Result, "the listen-in on the server");
            Main(() => ((IButtonController)Button(page, "Cancel")).SendClicked());
            Assert.Equal("Hold to Speak", page.CounterText);
            Eventually(() => !ApiHelper.Current.CheckIfListenInActive(3012, 3013).Result, "the listen-in to stop");
            Assert.NotNull(Button(page, "Listen"));
        }

        [Fact]
        public void LeavingThePageStopsTheListenInAndOtherUsersCannotStartOne()
        {
            var page = OpenGroup("fleet", "fleet123");
            WaitFor(() => !Dialogs.IsLoading, "the group's communicator");
            Main(() => ((IButtonController)Button(page, "Listen In")).SendClicked());
            Eventually(() => ApiHelper.Current.CheckIfListenInActive(3012, 3013).Result, "the listen-in on the server");
            // Leaving the page stops the listen-in on the server.
            Main(() => App.MainController.MapPage.Navigation.PopAsync());
            Eventually(() => !ApiHelper.Current.CheckIfListenInActive(3012, 3013).Result, "the listen-in to stop");

            page = OpenGroup();
            // For demo, member 3011, the press changes neither the counter nor the button, and no
            // listen-in starts on the server.
            Main(() => ((IButtonController)Button(page, "Listen In")).SendClicked());
            Assert.Equal(("Hold to Speak", "Listen In"), (page.CounterText, Button(page, "Listen In").Text));
            Assert.False(ApiHelper.Current.CheckIfListenInActive(3011, 3013).Result);
        }
    }
}
