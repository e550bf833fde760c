/*
 * Builds in code the list cell that shows one message: a rounded card holding a swipe view whose
 * content is a three-row, five-column grid. Every shown value comes from a binding against the
 * cell's binding context, so one cell layout serves any item that exposes the bound property
 * names. Taps, clicks, slider moves and the swipe action are routed to handler methods of this
 * page class. Colours and the icon font are fetched by key through FindCellResource, which checks
 * the page's resources before the application's and throws when neither holds the key.
 */
using System.Collections.Generic;
using Xamarin.Essentials;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


using Xamarin.Forms.Internals;
using MediaManager;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Net.Http;
using Acr.UserDialogs;

namespace LanneTo.Pages
{
    public partial class CommunicatorPage : ContentPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared background of the save and delete button frames.
        /// </summary>
        private static readonly Color ActionButtonColor = Color.FromHex("#4472C4");

        /// <summary>
        /// Resolves a key the way a StaticResource would: the page's own dictionary wins, then the
        /// application-level one. An unknown key raises KeyNotFoundException instead of returning
        /// null, so a missing entry fails when the cell is created. Callers cast the result, so a
        /// value of the wrong type throws InvalidCastException.
        /// </summary>
        private object FindCellResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new KeyNotFoundException($"StaticResource not found for key {key}");
        }

        /// <summary>
        /// Builds a fresh cell on each call, so no control is shared between rows. Inside a
        /// handler, the sender's BindingContext is that row's item, inherited down from the cell.
        /// </summary>
        private ViewCell CreateMessageCell()
        {
            var cell = new ViewCell();

            var card = new Frame
            {
                CornerRadius = 10,
                Padding = new Thickness(8, 8, 8, 5),
                BackgroundColor = (Color)FindCellResource("SecondaryMediumBackground"),
                HeightRequest = 110,
                Margin = new Thickness(0, 7, 0, 7)
            };

            var swipeView = new SwipeView
            {
                BackgroundColor = (Color)FindCellResource("SecondaryMediumBackground")
            };
            // Swiping is switched per item through SwipeEnabled; a disabled SwipeView ignores the
            // gesture.
            swipeView.SetBinding(VisualElement.IsEnabledProperty, "SwipeEnabled");

            // The single right-side swipe item takes its text, icon and colour from the item, so
            // its look can differ per message while it always invokes OnSwipeButtonRight.
            var swipeItem = new SwipeItem();
            swipeItem.SetBinding(MenuItem.TextProperty, "SwipeButtonText");
            swipeItem.SetBinding(MenuItem.IconImageSourceProperty, "SwipeButtonImageSource");
            swipeItem.SetBinding(SwipeItem.BackgroundColorProperty, "SwipeButtonBackgroundColor");
            swipeItem.Invoked += OnSwipeButtonRight;
            var rightItems = new SwipeItems();
            rightItems.Add(swipeItem);
            swipeView.RightItems = rightItems;

            // Columns are 35, star, 35, 10 and 35 wide. On a 300-wide grid the star column gets
            // 300 − 115 = 185, less the grid's column spacing. Row 0 holds the sender, row 1 the
            // corrupt notice or the player controls, and row 2 the date and buttons.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(35) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(35) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(35) });

            var senderLabel = new Label { TextColor = Color.White };
            Grid.SetRow(senderLabel, 0);
            // Spanning columns 0 to 3 gives the sender name the whole width except the last
            // column.
            Grid.SetColumnSpan(senderLabel, 4);
            senderLabel.SetBinding(Label.TextProperty, "sender");
            grid.Children.Add(senderLabel);

            var corruptLabel = new Label { Text = "Corrupt Data", TextColor = Color.White };
            // Shares row 1 with the player controls; the item's ShowCorruptMessage and ShowElement
            // flags decide which is shown, since the grid would otherwise draw them over each
            // other.
            corruptLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowCorruptMessage");
            Grid.SetRow(corruptLabel, 1);
            Grid.SetColumnSpan(corruptLabel, 4);
            grid.Children.Add(corruptLabel);

            var playPauseButton = new ImageButton
            {
                CornerRadius = 0,
                BackgroundColor = Color.Transparent
            };
            playPauseButton.SetBinding(VisualElement.IsVisibleProperty, "ShowElement");
            playPauseButton.Clicked += PlayPause_Clicked;
            // The image is bound per item, so the icon can change as the item's ImageSource
            // changes.
            playPauseButton.SetBinding(ImageButton.SourceProperty, "ImageSource");
            Grid.SetRow(playPauseButton, 1);
            Grid.SetColumn(playPauseButton, 0);
            Grid.SetColumnSpan(playPauseButton, 1);
            grid.Children.Add(playPauseButton);

            var slider = new Slider();
            slider.SetBinding(VisualElement.IsVisibleProperty, "ShowElement");
            Grid.SetRow(slider, 1);
            // DragCompleted fires only when a user drag ends, while ValueChanged also fires when
            // the bound SliderValue changes from code, so handlers see both kinds of change.
            slider.DragCompleted += Slider_DragCompleted;
            // The thumb image is bound per item as well.
            slider.SetBinding(Slider.ThumbImageSourceProperty, "SliderImage");
            slider.ValueChanged += Slider_ValueChanged;
            Grid.SetColumn(slider, 1);
            // Maximum is bound before Value, so an item's position above 1 is not clamped to the
            // default maximum and written back to the item.
            slider.SetBinding(Slider.MaximumProperty, "SliderMax");
            slider.SetBinding(Slider.ValueProperty, "SliderValue");
            slider.ThumbColor = Color.White;
            // Set after the bindings; since the default minimum is also 0, this keeps the range
            // starting at zero.
            slider.Minimum = 0;
            grid.Children.Add(slider);

            var timerLabel = new Label();
            timerLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowElement");
            Grid.SetRow(timerLabel, 1);
            Grid.SetColumn(timerLabel, 2);
            timerLabel.SetBinding(Label.TextProperty, "TimerText");
            timerLabel.FontSize = 15;
            timerLabel.TextColor = Color.White;
            grid.Children.Add(timerLabel);

            var separatorLabel = new Label();
            separatorLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowElement");
            Grid.SetRow(separatorLabel, 1);
            Grid.SetColumn(separatorLabel, 3);
            // The fixed slash sits in the 10-wide column between elapsed time in column 2 and
            // duration in column 4, so the row reads elapsed / total.
            separatorLabel.Text = "/";
            separatorLabel.TextColor = Color.White;
            separatorLabel.FontSize = 15;
            grid.Children.Add(separatorLabel);

            var durationLabel = new Label();
            durationLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowElement");
            Grid.SetRow(durationLabel, 1);
            Grid.SetColumn(durationLabel, 4);
            durationLabel.SetBinding(Label.TextProperty, "duration");
            durationLabel.TextColor = Color.White;
            durationLabel.FontSize = 15;
            grid.Children.Add(durationLabel);

            var dateLabel = new Label();
            Grid.SetRow(dateLabel, 2);
            // The date takes the icon column and the star column of the bottom row, leaving
            // columns 2 to 4 for the buttons.
            Grid.SetColumnSpan(dateLabel, 2);
            dateLabel.SetBinding(Label.TextProperty, "datetime");
            dateLabel.TextColor = Color.White;
            dateLabel.VerticalOptions = LayoutOptions.Start;
            grid.Children.Add(dateLabel);

            var saveFrame = new Frame { HasShadow = false };
            saveFrame.SetBinding(VisualElement.IsVisibleProperty, "ButtonVisible");
            // End alignment across columns 2 and 3 puts the 35-wide frame against the right edge
            // of column 3.
            saveFrame.HorizontalOptions = LayoutOptions.End;
            Grid.SetRow(saveFrame, 2);
            saveFrame.BackgroundColor = ActionButtonColor;
            Grid.SetColumn(saveFrame, 2);
            Grid.SetColumnSpan(saveFrame, 2);
            saveFrame.WidthRequest = 35;
            saveFrame.CornerRadius = 5;
            saveFrame.Padding = new Thickness(0);
            saveFrame.Margin = new Thickness(0);

            // The glyph is drawn with the font family stored under FontAwesomeSolid, so the label
            // acts as an icon without an image file.
            var saveLabel = new Label
            {
                BackgroundColor = Color.Transparent,
                FontSize = 20,
                Text = "\uF1D8",
                TextColor = Color.White,
                HeightRequest = 35,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontFamily = (string)FindCellResource("FontAwesomeSolid")
            };
            // A tap gesture on the label serves as the button, so only the 35-high label inside
            // the frame takes the tap.
            var saveTap = new TapGestureRecognizer();
            saveTap.Tapped += Save_Audio_Clicked;
            saveLabel.GestureRecognizers.Add(saveTap);
            saveFrame.Content = saveLabel;
            grid.Children.Add(saveFrame);

            var statusButton = new Button { BackgroundColor = Color.Transparent };
            // When statusEnabled is false the button still shows its bound image but ignores
            // clicks.
            statusButton.SetBinding(VisualElement.IsEnabledProperty, "statusEnabled");
            Grid.SetRow(statusButton, 2);
            Grid.SetColumn(statusButton, 4);
            Grid.SetColumnSpan(statusButton, 1);
            statusButton.WidthRequest = 30;
            statusButton.HorizontalOptions = LayoutOptions.End;
            statusButton.SetBinding(Button.ImageSourceProperty, "statusImage");
            statusButton.Clicked += Status_Clicked;
            grid.Children.Add(statusButton);

            var deleteFrame = new Frame { HasShadow = false };
            deleteFrame.SetBinding(VisualElement.IsVisibleProperty, "ButtonVisible");
            deleteFrame.CornerRadius = 5;
            deleteFrame.Padding = new Thickness(0);
            deleteFrame.Margin = new Thickness(0);
            deleteFrame.BackgroundColor = ActionButtonColor;
            Grid.SetRow(deleteFrame, 2);
            Grid.SetColumn(deleteFrame, 3);
            // Spanning columns 3 and 4 with End alignment puts this frame at the grid's right edge
            // in column 4, which the status button also occupies. It is added later, so when
            // visible it is drawn above that button.
            Grid.SetColumnSpan(deleteFrame, 2);
            deleteFrame.WidthRequest = 35;
            deleteFrame.HorizontalOptions = LayoutOptions.End;

            var deleteLabel = new Label
            {
                BackgroundColor = Color.Transparent,
                Text = "\uF2ED",
                TextColor = Color.White,
                FontSize = 20,
                FontFamily = (string)FindCellResource("FontAwesomeSolid"),
                HeightRequest = 35,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };
            var deleteTap = new TapGestureRecognizer();
            deleteTap.Tapped += Delete_Clicked;
            deleteLabel.GestureRecognizers.Add(deleteTap);
            deleteFrame.Content = deleteLabel;
            grid.Children.Add(deleteFrame);

            // Nesting goes card, then swipe view, then grid, so a swipe moves the grid while the
            // card's padding and rounded corners stay in place.
            swipeView.Content = grid;
            card.Content = swipeView;
            cell.View = card;
            return cell;
        }
    }
}
