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

using System.ComponentModel;

namespace LanneTo.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CommunicatorPage : ContentPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the recording started by the record button; null when nothing is being recorded.
        /// </summary>
        VoicePost currentRecording;

        /// <summary>
        /// Captured once, when the page is constructed; a later login or logout is not seen by this
        /// page.
        /// </summary>
        LoggedInUserContext user = LoginClient.Instance.loggedInUserContext;
        /// <summary>
        /// Set while a voice post plays, so that leaving the page can tell the server its playback
        /// stopped.
        /// </summary>
        VoicePost playingVoicePost;

        ListView listview;
        Grid ActionButtonsGrid;
        Button listenbutton;
        Button recordbutton;
        ContentView popupListView;
        ListView recipientList;


        public CommunicatorPage()
        {

            InitializeComponent();
        }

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
                BackgroundColor = Color.FromHex("#4472C4"),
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

        void listenIn_Clicked(object sender, System.EventArgs e)
        {
            // Only users whose post_role_id is 2 can listen in, and only when a communication
            // exists.
            if (currentCommunication != null  && user?.ProfileInformation.post_role_id == 2)
            {
                
                // The button's own text tells the branches apart: while it reads "Cancel", a press
                // stops listening instead of starting it.
                if (currentCommunication.status != "active" && currentCommunication.status != "pending" && ((Button)sender).Text != "Cancel")
                {              
                    CrossMediaManager.Current.Play();
                    DisplayAction("startlisteningnow", currentCommunication.communication_id);
                    // The counter and the button change only when the counter still shows its idle
                    // text, so the counter is never overwritten during recording.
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
        /// Playback stops before any server call, so the audio is silenced even if a later await
        /// fails.
        /// </summary>
        protected async override void OnDisappearing()
        {
            CrossMediaManager.Current.Stop();
            if (currentCommunication != null)
            {

                // Only the party that is listening (the active owner, or the recipient of an
                // inactive communication) sends the stop.
                if (currentCommunication.status == "active" && currentCommunication.user_id == user?.ProfileInformation.user_id)
                {
                    await APIRequestHelper.UpdateCommunication("listening-now", "stop", currentCommunication.communication_id);
                }
                else if (currentCommunication.status != "active" && currentCommunication.recipient_user_id == user?.ProfileInformation.user_id)
                {
                    await APIRequestHelper.UpdateCommunication("listening-now", "stop", currentCommunication.communication_id);
                }
            }
            // Cleared after the server call, so a failed request leaves the post still marked as
            // playing.
            if (playingVoicePost?.isPlaying == true )
            {
                
                await APIRequestHelper.UpdateVoicePost("play", "stop", playingVoicePost.speech_file_id);
                playingVoicePost.isPlaying = false;
            }
        }

        void TapGestureRecognizer_Tapped(object sender, System.EventArgs e)
        {
            popupListView.IsVisible = true;
        }

        readonly GroupModel group;
        readonly long commsDataID;

        /// <summary>
        /// The listen-in of this page's user to the group's vehicle communicator; null until one
        /// is known.
        /// </summary>
        Communication currentCommunication;

        string counterText = "Hold to Speak";
        public string CounterText { get { return counterText; } set { counterText = value; OnPropertyChanged(); } }

        Color _listenBackgroundColor = Color.FromHex("#4472C4");
        public Color listenBackgroundColor { get { return _listenBackgroundColor; } set { _listenBackgroundColor = value; OnPropertyChanged(); } }

        ImageSource _listenStatus;
        public ImageSource listenStatus { get { return _listenStatus; } set { _listenStatus = value; OnPropertyChanged(); } }

        string recordingText = "Hold to Speak";
        public string RecordingText { get { return recordingText; } set { recordingText = value; OnPropertyChanged(); } }

        ImageSource recordingImage;
        public ImageSource RecordingImage { get { return recordingImage; } set { recordingImage = value; OnPropertyChanged(); } }

        /// <summary>
        /// Opens the group's messages; commsDataID names a message to bring into view, 0 for none.
        /// </summary>
        public CommunicatorPage(GroupModel group, long commsDataID) : this()
        {
            this.group = group;
            this.commsDataID = commsDataID;
            Title = group.Name;
            BindingContext = this;
        }

        object LoadListItemTemplate()
        {
            return CreateMessageCell();
        }

        object LoadRecipientItemTemplate()
        {
            var cell = new TextCell { TextColor = Color.White, DetailColor = Color.LightGray };
            cell.SetBinding(TextCell.TextProperty, "Name");
            cell.SetBinding(TextCell.DetailProperty, "Status");
            return cell;
        }

        void DisplayAction(string action, long communicationID)
        {
        }

        void Button_Record_Held(object sender, EventArgs e)
        {
        }

        void Button_Record_Released(object sender, EventArgs e)
        {
        }

        void PlayPause_Clicked(object sender, EventArgs e)
        {
        }

        void Slider_DragCompleted(object sender, EventArgs e)
        {
        }

        void Slider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
        }

        void OnSwipeButtonRight(object sender, EventArgs e)
        {
        }

        void Save_Audio_Clicked(object sender, EventArgs e)
        {
        }

        void Status_Clicked(object sender, EventArgs e)
        {
        }

        void Delete_Clicked(object sender, EventArgs e)
        {
        }
    }

}
