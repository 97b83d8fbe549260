/*
 * Shows a modal message box whose body is HTML loaded into MainText and whose result comes from
 * which button closes it. Each constructor loads the message, hides or sets the icon, and calls
 * MessageBoxType to choose between one button or two. The confirm click sets Result to Yes, while
 * the deny click and Escape set it to Cancel. Callers read Result after ShowDialog returns. If the
 * window closes any other way, Result keeps its default, MessageBoxResult.None. Navigations inside
 * the message body are redirected to Process.Start.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LANLETRA.ProRender.CADKit.UI.Controls
{
    /// <summary>
    /// Interaction logic for CustomMessageBox.xaml
    /// </summary>
    internal partial class CustomMessageBox : Window
    {
        #region Properties

        internal string TitleText
        {
            get { return Title; }
            set { Title = value; }
        }

        /// <summary>
        /// The text is loaded with NavigateToString, so it is read as HTML rather than plain text,
        /// and the setter has no getter to read it back.
        /// </summary>
        internal string Message
        {
            set { MainText.NavigateToString(value); }
        }

        internal string DenyButtonText
        {
            get { return TextDeny.Content.ToString(); }
            set { TextDeny.Content = value; }
        }

        internal string ConfirmButtonText
        {
            get { return TextConfirm.Content.ToString(); }
            set { TextConfirm.Content = value; }
        }

        /// This property is set based on the button pressed on the messagebox.
        /// Yes in case of the confirm button, Cancel in case of the deny button.
        public MessageBoxResult Result { get; set; }

        #endregion Properties

        #region Constructors

        internal CustomMessageBox(string message)
        {
            InitializeComponent();
            DenyButton.IsCancel = true;
            Message = message;
            NotificationImage.Visibility = Visibility.Collapsed;
            MessageBoxType(MessageBoxButton.OK);
        }

        internal CustomMessageBox(string message, string titleText)
        {
            InitializeComponent();
            DenyButton.IsCancel = true;
            Message = message;
            TitleText = titleText;
            NotificationImage.Visibility = Visibility.Collapsed;
            MessageBoxType(MessageBoxButton.OK);
        }

        internal CustomMessageBox(string message, string titleText, MessageBoxButton button)
        {
            InitializeComponent();
            DenyButton.IsCancel = true;
            Message = message;
            TitleText = titleText;
            NotificationImage.Visibility = Visibility.Collapsed;
            MessageBoxType(button);
        }

        internal CustomMessageBox(string message, string titleText, MessageBoxImage image)
        {
            InitializeComponent();
            DenyButton.IsCancel = true;
            Message = message;
            TitleText = titleText;
            DisplayImage(image);
            MessageBoxType(MessageBoxButton.OK);
        }

        /// <summary>
        /// The icon is collapsed first and then shown again by DisplayImage, so the box always ends
        /// up with a visible icon.
        /// </summary>
        internal CustomMessageBox(string message, string titleText, MessageBoxButton button, MessageBoxImage image)
        {
            InitializeComponent();
            DenyButton.IsCancel = true;
            Message = message;
            TitleText = titleText;
            NotificationImage.Visibility = Visibility.Collapsed;
            MessageBoxType(button);
            DisplayImage(image);
        }

        #endregion Constructors

        #region Private Methods

        private void ConfirmButtonClick(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            Close();
        }

        private void DenyButtonClick(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            Close();
        }

        /// <summary>
        /// Escape goes through the deny path, so the result is Cancel even when the deny button is
        /// collapsed in OK mode.
        /// </summary>
        private void CloseOnEscape(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DenyButtonClick(sender, e);
            }
        }

        /// <summary>
        /// Only YesNo shows the deny button. OK, OKCancel and YesNoCancel all show the confirm
        /// button alone. In both cases the confirm button takes focus.
        /// </summary>
        private void MessageBoxType(MessageBoxButton button)
        {
            if (button == MessageBoxButton.YesNo)
            {
                ConfirmButton.Visibility = Visibility.Visible;
                ConfirmButton.Focus();
                DenyButton.Visibility = Visibility.Visible;
            }
            else
            {
                ConfirmButton.Visibility = Visibility.Visible;
                ConfirmButton.Focus();
                DenyButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// MessageBoxImage.Warning, Error and Stop share values with Exclamation and Hand, so they
        /// land in those cases. None falls to the default, so an Information icon is shown even
        /// then.
        /// </summary>
        private void DisplayImage(MessageBoxImage image)
        {
            System.Drawing.Icon icon;

            switch (image)
            {
                case MessageBoxImage.Exclamation:
                    icon = System.Drawing.SystemIcons.Exclamation;
                    break;

                case MessageBoxImage.Hand:
                    icon = System.Drawing.SystemIcons.Hand;
                    break;

                case MessageBoxImage.Asterisk:
                    icon = System.Drawing.SystemIcons.Information;
                    break;

                case MessageBoxImage.Question:
                    icon = System.Drawing.SystemIcons.Question;
                    break;

                default:
                    icon = System.Drawing.SystemIcons.Information;
                    break;
            }

            // The empty Int32Rect asks for the whole icon to be converted.
            NotificationImage.Source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, new Int32Rect(), BitmapSizeOptions.FromEmptyOptions());
            NotificationImage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Navigations with no Uri are allowed to go ahead. Any navigation that carries a Uri is
        /// cancelled inside the box, and the Uri is handed to Process.Start instead.
        /// </summary>
        private void NavigatingExternalWebBrowser(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            if (e.Uri == null)
                return;

            e.Cancel = true;

            System.Diagnostics.Process.Start(e.Uri.ToString());
        }

        #endregion Private Methods
    }
}
