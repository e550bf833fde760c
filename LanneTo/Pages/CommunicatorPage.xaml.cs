/*
 * Shows one group's voice messages as a list and lets the user send new ones, play them back, save
 * them, see who received them and listen in to the group's vehicle communicator. The parameterized
 * constructor builds the view, makes the page its own binding context and starts LoadAsync, which
 * fetches the access level, the listen-in state and the messages. Holding the record button starts
 * the recorder and a one-second counter timer. Releasing it wraps the samples as WAV, sends them
 * and appends the result. Playback handlers share playingVoicePost and one audioPlayer, whose
 * position events drive the playing message's slider.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using MediaManager;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using LanneTo.API;
using Acr.UserDialogs;
using LanneTo.Client;
using LanneTo.Dependencies;
using LanneTo.Helper;
using LanneTo.Helpers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Essentials;

using System.ComponentModel;

namespace LanneTo.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CommunicatorPage : ContentPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Set only between a press that really started recording and the matching release; the
        /// counter timer stops at its next tick once this is null, and the release handler treats
        /// null as nothing to send.
        /// </summary>
        VoicePost currentRecording;

        /// <summary>
        /// Read once when the page is created; LoadAsync overwrites its post_role_id with the web
        /// access level that listenIn_Clicked compares against 2.
        /// </summary>
        LoggedInUserContext user = LoginClient.Instance.loggedInUserContext;
        /// <summary>
        /// The message the shared audioPlayer last started; it stays set while paused so a later
        /// tap can resume instead of restarting.
        /// </summary>
        VoicePost playingVoicePost;

        ListView listview;
        Grid ActionButtonsGrid;
        Button listenbutton;
        Button recordbutton;
        ContentView popupListView;
        ListView recipientList;


        /// <summary>
        /// Builds only the view; the group constructor chains here first so the controls exist
        /// before it uses them.
        /// </summary>
        public CommunicatorPage()
        {

            InitializeComponent();
        }

        /// <summary>
        /// Builds the view in code: the message list above a row of counter, listen and record
        /// buttons, with the recipient popup laid over the same full-size area of an AbsoluteLayout
        /// so it covers everything when visible. Bindings such as CounterText resolve against the
        /// page itself once BindingContext is set.
        /// </summary>
        void InitializeComponent()
        {
            BackgroundColor = (Color)Application.Current.Resources["PrimaryDarkBackground"];

            listview = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = (Color)Application.Current.Resources["bgDark"],
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                SelectionMode = ListViewSelectionMode.None
            };
            listview.ItemTemplate = new DataTemplate(LoadListItemTemplate);

            ActionButtonsGrid = new Grid()
            {
                VerticalOptions = LayoutOptions.End,
            };
            ActionButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ActionButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ActionButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Label counterLabel = new Label { FontSize = 20, TextColor = Color.White, HorizontalOptions = LayoutOptions.Start };
            Grid.SetColumn(counterLabel, 0);
            counterLabel.SetBinding(Label.TextProperty, "CounterText");

            listenbutton = new Button()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                CornerRadius = 5,
                ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 10),
                HorizontalOptions = LayoutOptions.End,
                Text = "Listen In"
            };
            Grid.SetColumn(listenbutton, 1);
            listenbutton.SetBinding(VisualElement.BackgroundColorProperty, "listenBackgroundColor");
            listenbutton.Clicked += listenIn_Clicked;
            listenbutton.SetBinding(Button.ImageSourceProperty, "listenStatus");

            recordbutton = new Button()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = ActionButtonColor,
                CornerRadius = 5,
                HorizontalOptions = LayoutOptions.End,
                TextColor = Color.White
            };
            Grid.SetColumn(recordbutton, 2);
            recordbutton.Released += Button_Record_Released;
            recordbutton.Pressed += Button_Record_Held;
            recordbutton.SetBinding(Button.TextProperty, "RecordingText");
            recordbutton.SetBinding(Button.ImageSourceProperty, "RecordingImage");

            ActionButtonsGrid.Children.Add(counterLabel);
            ActionButtonsGrid.Children.Add(listenbutton);
            ActionButtonsGrid.Children.Add(recordbutton);

            StackLayout layoutStack = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0)
            };
            AbsoluteLayout.SetLayoutBounds(layoutStack, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(layoutStack, AbsoluteLayoutFlags.All);

            layoutStack.Children.Add(listview);

            layoutStack.Children.Add(ActionButtonsGrid);

            popupListView = new ContentView()
            {
                BackgroundColor = Color.FromHex("#C0808080"),
                Padding = new Thickness(10, 0),
                IsVisible = false
            };
            AbsoluteLayout.SetLayoutBounds(popupListView, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(popupListView, AbsoluteLayoutFlags.All);
            TapGestureRecognizer popupTap = new TapGestureRecognizer();
            popupTap.Tapped += TapGestureRecognizer_Tapped;
            popupListView.GestureRecognizers.Add(popupTap);

            StackLayout popupStack = new StackLayout()
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = 200,
                WidthRequest = 300,
                BackgroundColor = (Color)Application.Current.Resources["PrimaryDarkBackground"]
            };

            recipientList = new ListView()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                SelectionMode = ListViewSelectionMode.None,
                BackgroundColor = (Color)Application.Current.Resources["PrimaryDarkBackground"]
            };
            recipientList.ItemTemplate = new DataTemplate(LoadRecipientItemTemplate);

            popupStack.Children.Add(recipientList);
            popupListView.Content = popupStack;

            AbsoluteLayout rootLayout = new AbsoluteLayout()
            {
                Padding = new Thickness(15, 0, 15, 15),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            rootLayout.Children.Add(layoutStack);
            rootLayout.Children.Add(popupListView);

            Content = rootLayout;
        }

        /// <summary>
        /// Acts only when a vehicle communicator was found and the access level is 2; the button
        /// text "Cancel" is part of the state that picks the branch.
        /// </summary>
        void listenIn_Clicked(object sender, System.EventArgs e)
        {
            if (currentCommunication != null  && user?.ProfileInformation.post_role_id == 2)
            {
                
                // DisplayAction sets "pending" before its first await, so a second tap while the
                // request is in flight skips this branch and can only reach the Cancel branch.
                if (currentCommunication.status != "active" && currentCommunication.status != "pending" && ((Button)sender).Text != "Cancel")
                {              
                    CrossMediaManager.Current.Play();
                    DisplayAction("startlisteningnow", currentCommunication.communication_id);
                    // The label is switched only when it is idle, so a running recording counter
                    // is not overwritten.
                    if (CounterText == "Hold to Speak")
                    {
                        CounterText = "Listening";
                        listenbutton.Text = "Cancel";
                    }

                }
                else if (currentCommunication.status == "active" && currentCommunication.user_id == user?.ProfileInformation.user_id)
                {
                    CrossMediaManager.Current.Stop();
                    DisplayAction("stoplisteningnow", currentCommunication.communication_id);
                    CounterText = "Hold to Speak";
                    listenbutton.Text = "Listen";
                }
                else if(((Button)sender).Text == "Cancel" && currentCommunication.user_id != user?.ProfileInformation.user_id)
                {
                    CrossMediaManager.Current.Stop();
                    DisplayAction("stoplisteningnow", currentCommunication.communication_id);
                    CounterText = "Hold to Speak";
                    listenbutton.Text = "Listen";
                }
            }
        
        }

        /// <summary>
        /// Stops both players at once; the server updates run after the awaits, once the page has
        /// already gone.
        /// </summary>
        protected async override void OnDisappearing()
        {
            CrossMediaManager.Current.Stop();
            audioPlayer.Stop();
            if (currentCommunication != null)
            {

                // The server is told to stop either when this user owns the active listen-in or
                // when it is inactive and this user is its recipient.
                if (currentCommunication.status == "active" && currentCommunication.user_id == user?.ProfileInformation.user_id)
                {
                    await ApiHelper.Current.UpdateCommunication("listening-now", "stop", currentCommunication.communication_id);
                }
                else if (currentCommunication.status != "active" && currentCommunication.recipient_user_id == user?.ProfileInformation.user_id)
                {
                    await ApiHelper.Current.UpdateCommunication("listening-now", "stop", currentCommunication.communication_id);
                }
            }
            // Comparing with true also covers a null playingVoicePost.
            if (playingVoicePost?.isPlaying == true )
            {
                
                await ApiHelper.Current.UpdateVoicePost("play", "stop", playingVoicePost.dataID);
                playingVoicePost.isPlaying = false;
            }
        }

        /// <summary>
        /// A tap outside the recipient list closes the status popup.
        /// </summary>
        void TapGestureRecognizer_Tapped(object sender, System.EventArgs e)
        {
            popupListView.IsVisible = false;
        }

        /// <summary>
        /// group and commsDataID are set only by the parameterized constructor.
        /// </summary>
        readonly GroupModel group;
        readonly long commsDataID;
        /// <summary>
        /// NewInstance gives this page its own player and recorder rather than the shared
        /// DependencyService instance.
        /// </summary>
        readonly IAudioPlayer audioPlayer = DependencyService.Get<IAudioPlayer>(DependencyFetchTarget.NewInstance);
        readonly IAudioRecorder audioRecorder = DependencyService.Get<IAudioRecorder>(DependencyFetchTarget.NewInstance);
        readonly ObservableCollection<VoicePost> messages = new ObservableCollection<VoicePost>();
        /// <summary>
        /// Start time of the current recording; the counter shows the time elapsed since it.
        /// </summary>
        DateTime recordingStart;

        /// <summary>
        /// The listen-in of this page's user to the group's vehicle communicator; null when the
        /// group has none.
        /// </summary>
        Communication currentCommunication;

        string counterText = "Hold to Speak";
        /// <summary>
        /// Setters raise PropertyChanged with the property's own name, which must match the binding
        /// paths used in InitializeComponent.
        /// </summary>
        public string CounterText { get { return counterText; } set { counterText = value; OnPropertyChanged(); } }

        Color _listenBackgroundColor = ActionButtonColor;
        public Color listenBackgroundColor { get { return _listenBackgroundColor; } set { _listenBackgroundColor = value; OnPropertyChanged(); } }

        ImageSource _listenStatus = IconImage("speechicon");
        public ImageSource listenStatus { get { return _listenStatus; } set { _listenStatus = value; OnPropertyChanged(); } }

        string recordingText = "Hold to Speak";
        public string RecordingText { get { return recordingText; } set { recordingText = value; OnPropertyChanged(); } }

        ImageSource recordingImage = IconImage("microphone");
        public ImageSource RecordingImage { get { return recordingImage; } set { recordingImage = value; OnPropertyChanged(); } }

        /// <summary>
        /// Opens the group's messages; commsDataID names a message to bring into view, 0 for none.
        /// </summary>
        public CommunicatorPage(GroupModel group, long commsDataID) : this()
        {
            // this() has already built listview, so the steps below can use it.
            this.group = group;
            this.commsDataID = commsDataID;
            Title = group.Name;
            listview.ItemsSource = messages;
            // Position events are marshalled to the main thread because ShowPosition changes bound
            // values.
            audioPlayer.PositionChanged += (s, e) => Device.BeginInvokeOnMainThread(() => ShowPosition(e.Position));
            BindingContext = this;
            // The constructor returns once LoadAsync reaches its first await; the list fills
            // later.
            LoadAsync();
        }

        /// <summary>
        /// "play" becomes the embedded resource "LanneTo.Images.Icons.play.png" in this assembly.
        /// </summary>
        static ImageSource IconImage(string name) => ImageSource.FromResource($"LanneTo.Images.Icons.{name}.png", typeof(CommunicatorPage).Assembly);

        /// <summary>
        /// Negative input is clamped to 0; the format shows the minutes component, so 75 gives
        /// "1:15" but 3700 gives "1:40".
        /// </summary>
        static string Clock(double seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"m\:ss");

        async void LoadAsync()
        {
            MainController.ShowLoading();
            if (user != null)
                user.ProfileInformation.post_role_id = await ApiHelper.Current.GetUserWebAccessLevel();

            // The first VEHCOMM member is the vehicle communicator; its member id is used as the
            // communication id.
            var vehicle = (await ApiHelper.Current.GetGroupMembers(group.ID)).FirstOrDefault(m => m.Type == CommsGroupMemberDbModel.MemberType.VEHCOMM);
            if (vehicle != null)
            {
                // An already active listen-in is recorded as owned by this user, so the listen
                // button's stop branch works for it; otherwise user_id is 0.
                var listening = await ApiHelper.Current.CheckIfListenInActive(group.MemberID, vehicle.MemberId);
                currentCommunication = new Communication
                {
                    communication_id = vehicle.MemberId,
                    status = listening ? "active" : "inactive",
                    user_id = listening ? user?.ProfileInformation.user_id ?? 0 : 0,
                    recipient_user_id = vehicle.CommunicatorId
                };
            }

            // A null Messages list counts as empty; messages are added oldest first.
            var list = await ApiHelper.Current.GetMessagesByGroupID(group.ID, false);
            foreach (var message in (list.Messages ?? new List<MessageModel>()).OrderBy(m => m.Datetime))
                messages.Add(ToVoicePost(message));
            MainController.HideLoading();

            // With commsDataID 0 only a message whose id is 0 would match, so normally nothing
            // scrolls.
            var opened = messages.FirstOrDefault(m => m.dataID == commsDataID);
            if (opened != null)
                listview.ScrollTo(opened, ScrollToPosition.MakeVisible, false);
        }

        /// <summary>
        /// The sender is the recipient row with SENDER status (name null and Member_id 0 if
        /// absent). RecipientStatus is this member's own row, NOT_SENT when missing. SliderMax is
        /// at least 1, so a zero-length message still has a slider range.
        /// </summary>
        VoicePost ToVoicePost(MessageModel message)
        {
            var rows = message.Recipients ?? new List<RecipientModel>();
            var sender = rows.FirstOrDefault(r => r.Status == CommsRecipientDBModel.RecipientStatus.SENDER);
            return new VoicePost
            {
                dataID = message.ID,
                data = message.Data,
                datetime = message.Datetime,
                duration = Clock(message.Duration),
                TypeOf = message.TypeOf,
                sender = sender?.Name,
                Member_id = sender?.CommsGroupMember_ID ?? 0,
                RecipientStatus = rows.FirstOrDefault(r => r.CommsGroupMember_ID == group.MemberID)?.Status ?? CommsRecipientDBModel.RecipientStatus.NOT_SENT,
                ShowCorruptMessage = message.IsCorrupt,
                ShowElement = !message.IsCorrupt,
                ButtonVisible = !message.IsCorrupt,
                ImageSource = IconImage("play"),
                SliderMax = Math.Max(1, message.Duration),
                TimerText = Clock(0),
                statusImage = StatusIcon(rows),
                SwipeEnabled = true,
                SwipeButtonText = "Delete",
                SwipeButtonBackgroundColor = Color.DarkRed
            };
        }

        /// <summary>
        /// The icon of the least advanced state among the message's recipients.
        /// </summary>
        static ImageSource StatusIcon(List<RecipientModel> rows)
        {
            // Sender rows are excluded first. Any FAILED or NOT_SENT gives "statusfailed", all
            // READ gives "statusread", all READ or DELIVERED gives "statusdelivered", anything
            // else "statussent". [READ, DELIVERED] gives delivered. With no non-sender rows, All
            // is true on the empty list, so the result is "statusread".
            var states = rows.Where(r => r.Status != CommsRecipientDBModel.RecipientStatus.SENDER).Select(r => r.Status).ToList();
            if (states.Any(x => x == CommsRecipientDBModel.RecipientStatus.FAILED || x == CommsRecipientDBModel.RecipientStatus.NOT_SENT))
                return IconImage("statusfailed");
            if (states.All(x => x == CommsRecipientDBModel.RecipientStatus.READ))
                return IconImage("statusread");
            return IconImage(states.All(x => x == CommsRecipientDBModel.RecipientStatus.READ || x == CommsRecipientDBModel.RecipientStatus.DELIVERED) ? "statusdelivered" : "statussent");
        }

        /// <summary>
        /// Called by the DataTemplate once per cell it creates.
        /// </summary>
        object LoadListItemTemplate()
        {
            return CreateMessageCell();
        }

        /// <summary>
        /// Each call makes a fresh cell from a new recipient template.
        /// </summary>
        object LoadRecipientItemTemplate()
        {
            return CreateRecipientTemplate().CreateContent();
        }

        /// <summary>
        /// Starts or stops listening in to the vehicle's communicator and tells the server.
        /// </summary>
        async void DisplayAction(string action, long communicationID)
        {
            // Success records this user as the owner, which the listen button's stop branch
            // checks. Failure returns the status to "inactive".
            if (action == "startlisteningnow")
            {
                currentCommunication.status = "pending";
                if (await ApiHelper.Current.CreateCommsRequest(group.MemberID, communicationID))
                {
                    currentCommunication.status = "active";
                    currentCommunication.user_id = user.ProfileInformation.user_id;
                    listenBackgroundColor = Color.DarkGreen;
                }
                else
                    currentCommunication.status = "inactive";
            }
            else if (action == "stoplisteningnow")
            {
                // Local state is reset before the server call, so the UI changes even while the
                // request is pending.
                currentCommunication.status = "stopped";
                currentCommunication.user_id = 0;
                listenBackgroundColor = ActionButtonColor;
                await ApiHelper.Current.UpdateCommunication("listening-now", "stop", communicationID);
            }
        }

        /// <summary>
        /// Recording starts once the microphone may be used; the counter runs while it lasts.
        /// </summary>
        async void Button_Record_Held(object sender, EventArgs e)
        {
            var permission = DependencyService.Get<IRecordPermission>();
            // The permission is requested only when the check does not already report it granted.
            if (await permission.CheckStatusAsync() != PermissionStatus.Granted && await permission.RequestAsync() != PermissionStatus.Granted)
            {
                await DisplayAlert("Error", "Please allow the microphone to record a message", Resx.AppResources.OK);
                return;
            }
            // The finger may have been lifted during the permission await; starting then would
            // leave a recording with no release to end it.
            if (!recordbutton.IsPressed)
                return;

            currentRecording = new VoicePost { TypeOf = MessageModel.MessageType.MESSAGE };
            recordingStart = DateTime.Now;
            // The screen stays on while recording; the release handler turns this off again.
            DependencyService.Get<IKeepScreenOn>()?.SetKeepScreenOn(true);
            audioRecorder.RecordAudio();
            RecordingText = "Recording";
            CounterText = Clock(0);
            // Returning false ends the timer; at 65 s elapsed the counter reads "1:05".
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                if (currentRecording == null)
                    return false;
                CounterText = Clock((DateTime.Now - recordingStart).TotalSeconds);
                return true;
            });
        }

        /// <summary>
        /// Sends what was recorded as a WAV message; a release with nothing recorded sends nothing.
        /// </summary>
        async void Button_Record_Released(object sender, EventArgs e)
        {
            // The field is cleared before stopping the recorder so the counter timer ends at its
            // next tick; a release without a started recording does nothing.
            var recording = currentRecording;
            if (recording == null)
                return;
            currentRecording = null;
            var samples = audioRecorder.StopRecording();
            DependencyService.Get<IKeepScreenOn>()?.SetKeepScreenOn(false);
            RecordingText = "Hold to Speak";
            CounterText = "Hold to Speak";
            // An empty capture sends nothing; the labels have already been reset above.
            if (samples == null || samples.Length == 0)
                return;

            var wav = WaveHeader.WriteWaveHeaderToStream(samples, 8000, 16, 1);
            var sent = await ApiHelper.Current.SendAudio(new SendAudioBody { Audio = Convert.ToBase64String(wav), SenderCommsGroupMemberID = (int)group.MemberID, CommsGroupID = (int)group.ID });
            // A returned id of 0 is treated as not stored, so nothing is added to the list.
            if (sent.CommsData_ID == 0)
                return;
            // Length is divided by 16000 and rounded up: 40000 entries give 2.5, then 3 seconds.
            var seconds = (int)Math.Ceiling(samples.Length / 16000.0);
            // The only row is this member as SENDER, so its Member_id equals group.MemberID and
            // playing it never marks it read.
            messages.Add(ToVoicePost(new MessageModel
            {
                ID = sent.CommsData_ID,
                Data = wav,
                Datetime = sent.Datetime,
                Duration = seconds,
                TypeOf = recording.TypeOf,
                Recipients = new List<RecipientModel> { new RecipientModel { CommsGroupMember_ID = group.MemberID, Name = Models.User.Current?.UserName, Status = CommsRecipientDBModel.RecipientStatus.SENDER } }
            }));
            listview.ScrollTo(messages.Last(), ScrollToPosition.MakeVisible, false);
        }

        /// <summary>
        /// Plays a message (fetching its audio first when the list holds none), pauses it on a
        /// second tap and resumes it on a third; playing marks it read.
        /// </summary>
        async void PlayPause_Clicked(object sender, EventArgs e)
        {
            // Three cases: pause the same message while it plays, resume it when paused part-way
            // (slider above 0), or stop any other message and start this one from the beginning. A
            // finished message has its slider reset to 0 and so restarts.
            var post = (VoicePost)((BindableObject)sender).BindingContext;
            if (post == playingVoicePost && post.isPlaying)
            {
                audioPlayer.Pause();
                post.isPlaying = false;
                post.ImageSource = IconImage("play");
                return;
            }
            if (post == playingVoicePost && post.SliderValue > 0)
                audioPlayer.ResumePlay();
            else
            {
                if (playingVoicePost != null)
                    StopPlaying(playingVoicePost);
                // If no audio can be fetched, nothing is played and playingVoicePost keeps the
                // stopped message.
                if (!await FetchAudioAsync(post))
                    return;
                playingVoicePost = post;
                audioPlayer.PlayAudioFile(post.data);
            }
            post.isPlaying = true;
            post.ImageSource = IconImage("pause");

            // Only other members' messages are marked read. The local status is set first, so
            // later taps do not call the server again.
            if (post.Member_id != group.MemberID && post.RecipientStatus != CommsRecipientDBModel.RecipientStatus.READ)
            {
                post.RecipientStatus = CommsRecipientDBModel.RecipientStatus.READ;
                await ApiHelper.Current.MarkAsRead(group.MemberID, post.dataID);
            }
        }

        /// <summary>
        /// Fetches the message's audio when the list holds none; false when the server has none.
        /// </summary>
        static async Task<bool> FetchAudioAsync(VoicePost post)
        {
            // The fetched audio is kept on the post, so later plays and saves skip the request.
            if (post.data == null)
                post.data = (await ApiHelper.Current.GetCommsDataByID(post.dataID)).Data;
            return post.data != null;
        }

        /// <summary>
        /// Resets the slider and timer as well, so the next tap on this message starts from the
        /// beginning.
        /// </summary>
        void StopPlaying(VoicePost post)
        {
            audioPlayer.Stop();
            post.isPlaying = false;
            post.ImageSource = IconImage("play");
            post.SliderValue = 0;
            post.TimerText = Clock(0);
        }

        /// <summary>
        /// Moves the playing message's slider and timer; -1 means playback stopped or paused.
        /// </summary>
        void ShowPosition(int position)
        {
            var post = playingVoicePost;
            if (post == null)
                return;
            // Positions arrive in milliseconds: 2500 moves the slider to 2.5 s, capped at
            // SliderMax.
            if (position >= 0)
            {
                post.SliderValue = Math.Min(post.SliderMax, position / 1000.0);
                return;
            }
            // A pause has already cleared isPlaying, so its -1 leaves the slider in place for
            // resuming; only an unexpected stop resets it.
            if (post.isPlaying)
                StopPlaying(post);
        }

        /// <summary>
        /// Dragging the playing message's slider seeks there, which plays on from that point.
        /// </summary>
        void Slider_DragCompleted(object sender, EventArgs e)
        {
            var slider = (Slider)sender;
            // Dragging the slider of a message that is not playing does not seek.
            if (slider.BindingContext != playingVoicePost)
                return;
            // The slider holds seconds and the player takes milliseconds: 3.2 becomes 3200.
            audioPlayer.SeekTo((int)(slider.Value * 1000));
            playingVoicePost.isPlaying = true;
            playingVoicePost.ImageSource = IconImage("pause");
        }

        void Slider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // The timer follows every slider change, so 65.4 shows "1:05".
            if (((BindableObject)sender).BindingContext is VoicePost post)
                post.TimerText = Clock(e.NewValue);
        }

        void OnSwipeButtonRight(object sender, EventArgs e)
        {
            // The swipe shares the cell's binding context, so Delete_Clicked finds the same
            // message.
            Delete_Clicked(sender, e);
        }

        /// <summary>
        /// Writes the message's audio to the device's storage.
        /// </summary>
        async void Save_Audio_Clicked(object sender, EventArgs e)
        {
            var post = (VoicePost)((BindableObject)sender).BindingContext;
            var permission = DependencyService.Get<IReadWritePermission>();
            if (await permission.CheckStatusAsync() != PermissionStatus.Granted)
                await permission.RequestAsync();
            if (!await FetchAudioAsync(post))
                return;
            // The name is the timestamp in yyyyMMddHHmmss form plus the group name with spaces
            // turned to underscores, e.g. "..._Night_Shift.wav".
            DependencyService.Get<IGallery>().SaveImageToGallery($"{post.datetime:yyyyMMddHHmmss}_{group.Name.Replace(" ", "_")}.wav", group.Name, post.data);
            await DisplayAlert("Save Successful", "Message saved to the device", Resx.AppResources.OK);
        }

        /// <summary>
        /// Opens the popup with the message's recipients and their states.
        /// </summary>
        async void Status_Clicked(object sender, EventArgs e)
        {
            var post = (VoicePost)((BindableObject)sender).BindingContext;
            // Statuses come back keyed by message id; a missing key shows an empty list. Sender
            // rows are left out, as in StatusIcon.
            var statuses = await ApiHelper.Current.GetMessageStatuses(new[] { post.dataID });
            recipientList.ItemsSource = statuses.TryGetValue(post.dataID, out var rows)
                ? rows.Where(r => r.Status != CommsRecipientDBModel.RecipientStatus.SENDER).ToList() : new List<RecipientModel>();
            popupListView.IsVisible = true;
        }

        /// <summary>
        /// Marks the message removed for this member and takes it off the list.
        /// </summary>
        async void Delete_Clicked(object sender, EventArgs e)
        {
            var post = (VoicePost)((BindableObject)sender).BindingContext;
            // Playback is stopped first so the player is not left playing a message that is no
            // longer listed.
            if (post == playingVoicePost)
                StopPlaying(post);
            // The message leaves the list before the server call completes.
            messages.Remove(post);
            await ApiHelper.Current.MarkAsRemoved(group.MemberID, post.dataID);
        }
    }

}
