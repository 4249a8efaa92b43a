/*
 * Provides a name-entry dialog with a label and a text box bound to Text, and checks the entry
 * when the window closes. Only an OK close is checked. The text is first trimmed, then tested
 * against the existing names using the comparison given to the constructor. A refused name shows a
 * message and cancels the close, so the dialog stays open for correction. Cancel closes without
 * any check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace TACResources.ViewModels
{
    /// <summary>
    /// Asks for a name; OK is refused while the name is empty or already taken.
    /// </summary>
    public class InputBoxDialogVM : DialogVM
    {
        private readonly List<string> _existingNames;
        private readonly StringComparison _comparison;
        private string _text;

        public InputBoxDialogVM(string title, string label, List<string> existingNames, StringComparison comparison)
            : base(title, new Size(380, 160), new DialogWindowOptions(DialogButton.OKCancel))
        {
            Label = label;
            // A null list means that no name is taken.
            _existingNames = existingNames ?? new List<string>();
            _comparison = comparison;
        }

        public string Label { get; private set; }

        public string Text
        {
            get { return _text; }
            set { SetField(ref _text, value); }
        }

        public override void OnWindowClosing(CancelEventArgs e)
        {
            if (DialogResult == true)
            {
                // Trimming writes back through the setter, so the box shows the trimmed value. "
                // a " is checked as "a", and input made only of blanks becomes empty and is
                // refused.
                Text = Text == null ? null : Text.Trim();
                string error = null;
                if (string.IsNullOrEmpty(Text))
                    error = "Please enter a name.";
                else if (_existingNames.Any(n => string.Equals(n, Text, _comparison)))
                    error = string.Format("The name \"{0}\" already exists.", Text);

                // A refusal returns before base.OnWindowClosing and keeps the window open.
                if (error != null)
                {
                    DialogService.Instance.ShowMessage(error, Title);
                    e.Cancel = true;
                    return;
                }
            }

            base.OnWindowClosing(e);
        }

        protected override FrameworkElement CreateNewView()
        {
            StackPanel panel = new StackPanel { Margin = new Thickness(8) };
            TextBlock label = new TextBlock { Margin = new Thickness(0, 0, 0, 4) };
            label.SetBinding(TextBlock.TextProperty, new Binding(nameof(Label)));
            TextBox box = new TextBox();
            // The PropertyChanged trigger updates Text on every keystroke, not only when focus
            // leaves the box.
            box.SetBinding(TextBox.TextProperty, new Binding(nameof(Text)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            // Focus is set on Loaded because the box cannot take focus before it is in the visual
            // tree.
            box.Loaded += (s, e) => box.Focus();
            panel.Children.Add(label);
            panel.Children.Add(box);
            return panel;
        }
    }
}
