using System;
using Xamarin.Forms;
using System.ComponentModel;

namespace LanneTo.Models
{
    /// <summary>
    /// Row model for the message list. Only properties with a backing field raise PropertyChanged.
    /// The plain auto-properties, such as dataID, data, Status, SliderImage and the swipe ones, do
    /// not, so set them before the row is bound or the view won't see later changes.
    /// </summary>
    public class MessageDetails : INotifyPropertyChanged
    {

        public long dataID { get; set; } // ID of node

        public byte[] data { get; set; } // payload of data

        public DateTime datetime { get; set; } // time of report from the server

        public string duration { get; set; } // length of time the data applies to as a string

        public MessageModel.MessageType TypeOf { get; set; } // the type of message we have or are sending

        string _sender;
        public string sender // who sent this.
        {
            get { return _sender; }
            set
            {
                _sender = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("sender")); // need to know direction because it can
                // be in and out of the server.
            }
        }
        public CommsRecipientDBModel.RecipientStatus Status { get; set; }
        public CommsRecipientDBModel.RecipientStatus RecipientStatus { get; set; }

        string _buttonText;
        public string buttonText { get { return _buttonText; } set { _buttonText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("buttonText")); } } // what the button's text should be

        double _sliderMax;
        public double SliderMax { get { return _sliderMax; } set { _sliderMax = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SliderMax")); } } // this will be something like 60 (seconds) or 300 (seconds) and is used for the slider

        double _sliderValue;
        /// <summary>
        /// Read against SliderMax. The setter does not clamp, so it stays within 0..SliderMax only
        /// if callers keep it there.
        /// </summary>
        public double SliderValue { get { return _sliderValue; } set { _sliderValue = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SliderValue")); } } // how far the slider has progressed ie. the timer count

        string _timerText;
        public string TimerText { get { return _timerText; } set { _timerText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TimerText")); } } // this may be for confirmation priority or whatever

        bool _buttonVisible;
        public bool ButtonVisible { get { return _buttonVisible; } set { _buttonVisible = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ButtonVisible")); } } // appears on confirmation priority
        /// <summary>
        /// Defaults to true so a new row is shown until something hides it.
        /// </summary>
        bool _ShowElement = true;
        public bool ShowElement { get { return _ShowElement; } set { _ShowElement = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowElement")); } } // determines whether the grid that contains the messageline is shown/visible

        bool _ShowCorruptMessage;
        public bool ShowCorruptMessage { get { return _ShowCorruptMessage; } set { _ShowCorruptMessage = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowCorruptMessage")); } }

        public long Member_id { get; set; } // ID of member who sent this

        ImageSource _imageSource;
        public ImageSource ImageSource { get { return _imageSource; } set { _imageSource = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ImageSource")); } } // shows the camera image.

        ImageSource _statusImage;

        public ImageSource statusImage { get { return _statusImage; } set { _statusImage = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("statusImage")); } } // shows the green tick image for status.

        /// <summary>
        /// Defaults to true, so status starts enabled.
        /// </summary>
        bool _statusEnabled = true;

        public bool statusEnabled { get { return _statusEnabled; } set { _statusEnabled = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("statusEnabled")); } }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The setters above raise the event with string literals instead of this helper. Each
        /// literal must match its property name exactly, including case as in "statusImage", or the
        /// binding won't refresh.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public ImageSource SliderImage { get; set; }

        // swipe to confirm buttons
        public string SwipeButtonText { get; set; }
        public ImageSource SwipeButtonImageSource { get; set; }
        public Color SwipeButtonBackgroundColor { get; set; }
        public bool SwipeEnabled { get; set; }


    }
}
