using System.Windows.Input;
using Xamarin.Forms;

namespace LanneTo.Controls
{
    /// <summary>
    /// An embedded-resource icon above its text; a tap runs Command.
    /// </summary>
    public class ImageButton : ContentView
    {
        /// <summary>
        /// Image names an embedded resource in this assembly. Null clears the icon.
        /// </summary>
        public static readonly BindableProperty ImageProperty = BindableProperty.Create(nameof(Image), typeof(string), typeof(ImageButton), null,
            propertyChanged: (b, o, n) => ((ImageButton)b).icon.Source = n == null ? null : ImageSource.FromResource((string)n, typeof(ImageButton).Assembly));
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(ImageButton), null,
            propertyChanged: (b, o, n) => ((ImageButton)b).label.Text = (string)n);
        /// <summary>
        /// No change handler: the command is read at tap time, so it can be swapped at any point.
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(ImageButton));
        public static readonly BindableProperty ImageStyleProperty = BindableProperty.Create(nameof(ImageStyle), typeof(Style), typeof(ImageButton), null,
            propertyChanged: (b, o, n) => ((ImageButton)b).icon.Style = (Style)n);

        readonly Xamarin.Forms.Image icon = new Xamarin.Forms.Image();
        readonly Label label = new Label { HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };

        public string Image { get => (string)GetValue(ImageProperty); set => SetValue(ImageProperty, value); }
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public Style ImageStyle { get => (Style)GetValue(ImageStyleProperty); set => SetValue(ImageStyleProperty, value); }

        public ImageButton() : this(StackOrientation.Vertical)
        {
        }

        /// <summary>
        /// Protected so that subclasses choose the orientation. The public constructor stacks the
        /// icon above the text.
        /// </summary>
        protected ImageButton(StackOrientation orientation)
        {
            // A dynamic resource, so the text colour follows "textLight" whenever that resource
            // changes.
            label.SetDynamicResource(Label.TextColorProperty, "textLight");
            Content = new StackLayout { Orientation = orientation, Padding = 5, Children = { icon, label } };
            // The tap does nothing when Command is null or CanExecute returns false. Both
            // CanExecute and Execute receive a null parameter.
            var tap = new TapGestureRecognizer();
            tap.Tapped += (s, e) =>
            {
                if (Command?.CanExecute(null) == true)
                    Command.Execute(null);
            };
            GestureRecognizers.Add(tap);
        }
    }

    /// <summary>
    /// The same button laid out as a small icon beside its text, for use inside other rows.
    /// </summary>
    public class LinkButton : ImageButton
    {
        public LinkButton() : base(StackOrientation.Horizontal)
        {
        }
    }
}
