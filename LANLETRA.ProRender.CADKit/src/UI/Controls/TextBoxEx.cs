namespace LANLETRA.ProRender.CADKit.UI.Controls
{
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Extended textbox class that allow pressing ENTER to commit changes made in it.
    /// </summary>
    internal class TextBoxEx : TextBox
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TextBoxEx"/> class.
        /// </summary>
        public TextBoxEx()
        {
            this.PreviewKeyUp += this.OnKeyUp;

            // turn off the native undo functionality of the WPF TextBox
            // if under any circumstance we try too remove a character from the string
            // the user could get in a stuck state where the binding no longer matches the user input
            this.IsUndoEnabled = false;
        }

        #endregion

        /// <summary>
        /// text box key up function
        /// </summary>
        /// <param name="sender">source of the event</param>
        /// <param name="e">KeyEventArgs</param>
        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            // Key.Return and Key.Enter are the same value.
            if (e.Key == Key.Return)
            {
                // Text must have a binding, because GetBindingExpression returns null otherwise
                // and this call throws. This sends the typed value to the source without the field
                // losing focus.
                this.GetBindingExpression(TextProperty).UpdateSource();
            }
        }
    }
}
