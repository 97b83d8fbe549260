/*
 * Static WPF helpers for forcing pending UI work to run, placing windows, scrolling text boxes,
 * and showing CustomMessageBox or standard dialogs. They also convert GDI bitmaps, walk the
 * logical tree, and open URLs. Each helper stands alone and shares no state with the others.
 */
using LANLETRA.ProRender.CADKit.UI.Controls;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Diagnostics;

namespace LANLETRA.ProRender.CADKit.UI.Utilities
{
    public static class UiUtilities
    {
        // First ensures that all main form stuff is rendered,
        // which then followed by all dispatcherObjects, then background objects.
        // This has been done to ensure proper UI updates,
        // as there were issues with it earlier on.

        public static void UpdateUI()
        {
            // Blocks the caller in a nested message loop. The Background-priority callback runs
            // only after higher-priority queued work, then it ends the frame.
            DispatcherFrame nestedFrame = new DispatcherFrame();

            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, (DispatcherOperationCallback)delegate (object parameter)
            {
                nestedFrame.Continue = false; // Stops execution of PushFrame → sets Continue = False
                return null;
            }, null);

            Dispatcher.PushFrame(nestedFrame); // Executes nested frames/pages
        }

        /// <summary>
        /// For a rect at (0,0) sized 1000x800 and a 400x300 window: top = 0 + (800-300)/2 = 250 and
        /// left = 0 + (1000-400)/2 = 300. A window larger than the rect would get a negative
        /// offset, which is clamped to 0. ActualWidth and ActualHeight are 0 before layout, which
        /// would put the window's corner at the rect's center.
        /// </summary>
        public static void CenterWindow(System.Windows.Window window, Rect rect)
        {
            var top = rect.Top + (rect.Height - window.ActualHeight) / 2;
            var left = rect.Left + (rect.Width - window.ActualWidth) / 2;
            window.Top = top < 0 ? 0 : top;
            window.Left = left < 0 ? 0 : left;
        }

        public static void ScrollToEndOfTextBox(TextBox textBox)
        {
            // The layout pass runs first so GetRectFromCharacterIndex returns a real position.
            // Focus is needed for the caret to apply.
            textBox.UpdateLayout();
            textBox.Focus();
            textBox.CaretIndex = textBox.Text.Length;
            Rect r = textBox.GetRectFromCharacterIndex(textBox.CaretIndex);
            // Math.Max means the view only scrolls right, never back left.
            textBox.ScrollToHorizontalOffset(Math.Max(r.Right, textBox.HorizontalOffset));
            // Moves keyboard focus out of the text box to the first element in the focus order
            // once scrolling is done.
            textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }
        
        public static void ShowModelLoadErrorDialog(System.Windows.Window owner)
        {
            MessageBox.Show(owner, "Radeon ProRender encountered an error while loading this model.", "Radeon ProRender", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        #region CustomMessageBoxes

        public static MessageBoxResult ShowUpdateMessageBox(string messageBoxText, string caption, string yesButtonText, string noButtonText, MessageBoxImage icon)
        {
            // The text is wrapped in a font tag because CustomMessageBox renders it as HTML, and
            // messageBoxText is not escaped. The button texts are set after the constructor runs.
            // The result is Yes for confirm, Cancel for deny or Escape, and None otherwise.
            CustomMessageBox messageBox = new CustomMessageBox("<font face=\"Calibri\">" + messageBoxText + "</font>", caption, button: MessageBoxButton.YesNo, image: icon) { ConfirmButtonText = yesButtonText, DenyButtonText = noButtonText };
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        public static MessageBoxResult ShowCustomNotificaionBox(string messageBoxText, string caption, string yesButtonText, MessageBoxImage icon)
        {
            // Only the confirm button is shown, so the result is Yes, Cancel after Escape, or
            // None.
            CustomMessageBox messageBox = new CustomMessageBox("<font face=\"Calibri\">" + messageBoxText + "</font>", caption, button: MessageBoxButton.OK, image: icon) { ConfirmButtonText = yesButtonText };
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        #endregion

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteObject(IntPtr hObject);

        public static ImageSource ImageFromBitmap(Bitmap bitmap)
        {
            // GetHbitmap creates a GDI handle that the caller must release. The finally block
            // deletes it whether the conversion succeeds or throws.
            IntPtr hBitmap = bitmap.GetHbitmap();
            try
            {
                return Imaging.CreateBitmapSourceFromHBitmap(hBitmap, new IntPtr(), Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }

        /// <summary>
        /// Lazy pre-order walk of the logical tree. A null root yields nothing. Children that are
        /// not DependencyObjects, such as strings, are neither returned nor descended into.
        /// </summary>
        public static IEnumerable<T> FindChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                IEnumerable children = LogicalTreeHelper.GetChildren(depObj);

                foreach (object child in children)
                {
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    if (child is DependencyObject)
                    {
                        foreach (T childOfChild in FindChildren<T>(child as DependencyObject))
                        {
                            yield return childOfChild;
                        }
                    }
                }
            }
        }

        public static void OpenUrlInBrowser(string url)
        {
            // The scheme check ignores case. A null url throws at ToLower, and any other scheme
            // throws ArgumentException.
            if (url.ToLower().StartsWith("https://") || url.ToLower().StartsWith("http://") || url.ToLower().StartsWith("file:") || url.Equals(""))
            {
                try
                {
                    if (url.Equals(""))
                    {
                        // An empty string is replaced by a fixed default address.
                        url = "http://example.com";
                    }

                    Process.Start(url);
                }
                catch (System.ComponentModel.Win32Exception noBrowser)
                {
                    // Only this specific error code is reported to the user. Any other
                    // Win32Exception is dropped without notice.
                    if (noBrowser.ErrorCode == -2147467259)
                        MessageBox.Show(noBrowser.Message);
                }
                catch (System.Exception other)
                {
                    MessageBox.Show(other.Message);
                }
            }
            else
            {
                throw new ArgumentException("OpenInDefaultBrowser(): Bad URL.");
            }
        }
    }
}
