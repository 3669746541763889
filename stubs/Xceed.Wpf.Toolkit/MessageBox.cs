// Stand-in for Xceed.Wpf.Toolkit's MessageBox, written for this project because NuGet does not
// serve that package here. It is this project's own code, not taken from the toolkit, and holds
// only the members the app calls: the Yes/No button labels (set through a Style) and Show.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A small modal message box built in code. Its Yes and No buttons show the labels held in
    /// YesButtonContent and NoButtonContent, which a Style passed to Show may set.
    /// </summary>
    public class MessageBox : Window
    {
        public static readonly DependencyProperty YesButtonContentProperty =
            DependencyProperty.Register("YesButtonContent", typeof(object), typeof(MessageBox),
                new PropertyMetadata("Yes"));

        public static readonly DependencyProperty NoButtonContentProperty =
            DependencyProperty.Register("NoButtonContent", typeof(object), typeof(MessageBox),
                new PropertyMetadata("No"));

        /// <summary>
        /// Label of the Yes button.
        /// </summary>
        public object YesButtonContent
        {
            get { return GetValue(YesButtonContentProperty); }
            set { SetValue(YesButtonContentProperty, value); }
        }

        /// <summary>
        /// Label of the No button.
        /// </summary>
        public object NoButtonContent
        {
            get { return GetValue(NoButtonContentProperty); }
            set { SetValue(NoButtonContentProperty, value); }
        }

        private readonly MessageBoxButton button;
        private MessageBoxResult? pressed;

        private MessageBox(string text, string caption, MessageBoxButton button, Style style)
        {
            this.button = button;

            // A Style without a TargetType applies to the element it is set on, so its setters
            // for the button labels land on this window.
            if (style != null)
            {
                Style = style;
            }

            Title = caption ?? string.Empty;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock
            {
                Text = text ?? string.Empty,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 400,
                Margin = new Thickness(0, 0, 0, 12)
            });

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // The app asks for YesNo or OK only.
            if (button == MessageBoxButton.YesNo)
            {
                buttons.Children.Add(MakeBoundButton(YesButtonContentProperty, MessageBoxResult.Yes, true));
                buttons.Children.Add(MakeBoundButton(NoButtonContentProperty, MessageBoxResult.No, false));
            }
            else
            {
                buttons.Children.Add(MakeButton("OK", MessageBoxResult.OK, true, true));
            }

            panel.Children.Add(buttons);
            Content = panel;
        }

        /// <summary>
        /// Shows a modal box with the text and buttons and returns the button pressed.
        /// </summary>
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button)
        {
            return Show(text, caption, button, null);
        }

        /// <summary>
        /// Shows a modal box whose look (and Yes/No labels) the style sets, and returns the button
        /// pressed. Closing the box without a button gives OK for an OK box and None for a Yes/No
        /// box.
        /// </summary>
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, Style style)
        {
            var box = new MessageBox(text, caption, button, style);
            box.ShowDialog();
            return box.pressed ?? box.ClosedResult();
        }

        private MessageBoxResult ClosedResult()
        {
            return button == MessageBoxButton.YesNo ? MessageBoxResult.None : MessageBoxResult.OK;
        }

        private Button MakeButton(object content, MessageBoxResult result, bool isDefault, bool isCancel)
        {
            var b = new Button
            {
                Content = content,
                MinWidth = 75,
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(6, 0, 0, 0),
                IsDefault = isDefault,
                IsCancel = isCancel
            };
            b.Click += (s, e) =>
            {
                pressed = result;
                Close();
            };
            return b;
        }

        private Button MakeBoundButton(DependencyProperty labelProperty, MessageBoxResult result, bool isDefault)
        {
            var b = MakeButton(null, result, isDefault, false);
            b.SetBinding(ContentControl.ContentProperty, new Binding { Source = this, Path = new PropertyPath(labelProperty) });
            return b;
        }
    }
}
