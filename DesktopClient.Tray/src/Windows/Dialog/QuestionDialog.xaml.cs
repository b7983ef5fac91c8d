/*
 * Yes/No question window that can be shown modeless with Show or modal with ShowDialog.
 * showForResult records which mode was used, so the buttons set DialogResult only when WPF allows
 * it. isShowing is this class's own visibility flag. Show sets it, and Hide, Close and the Closed
 * event clear it. IsVisible requires both this flag and WPF's visibility. Callers can also read
 * the "don't show again" checkbox after the window is answered.
 */
using System;
using System.ComponentModel;
using TorneTor.Resources;
using System.Windows;

namespace DesktopClient.Tray.Windows.Dialog
{
    /// <summary>
    /// Interaction logic for QuestionDialog.xaml
    /// </summary>
    public partial class QuestionDialog : Window
    {
        private bool isShowing;
        /// <summary>
        /// True only after ShowDialog, since setting DialogResult on a modeless window is not
        /// allowed.
        /// </summary>
        private bool showForResult;

        public QuestionDialog()
        {
            InitializeComponent();

            NoButton.Click += NoButton_Click;

            Closed += OnClosed;
            YesButton.Focus();
            YesButton.Click += YesButton_Click;
        }


        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            // In modal mode, setting DialogResult to true closes the window and ShowDialog returns
            // true. In modeless mode this handler changes nothing.
            if (showForResult)
            {
                DialogResult = true;
            }
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            if (showForResult)
            {
                DialogResult = false;
            }

            // Close runs in both modes, so No always dismisses the window.
            Close();
        }


        /// <summary>
        /// Shows the window modeless.
        /// </summary>
        public void Show()
        {
            showForResult = false;
            isShowing = true;
            base.Show();
        }

        /// <summary>
        /// Shows the window modal.
        /// </summary>
        /// <returns>The dialog result.</returns>
        public new bool? ShowDialog()
        {
            showForResult = true;
            return base.ShowDialog();
        }

        /// <summary>
        /// Hides the window
        /// </summary>
        public new void Hide()
        {
            isShowing = false;
            base.Hide();
        }

        /// <summary>
        /// Closes the window
        /// </summary>
        public new void Close()
        {
            isShowing = false;
            base.Close();
        }

        public void SetTitle(string title)
        {
            // A title "Delete" becomes "Delete - " followed by the application name.
            Title = string.Format("{0} - {1}", title, Assets.ApplicationName);
        }

        public void SetMessage(string message)
        {
            Message.Text = message;
        }
       
        public void SetDescription(string message)
        {
            Description.Text = message;
        }
        public bool IsVisible()
        {
            // Both must hold, so a window still visible after a base-level call that skips this
            // class's flag handling reports false.
            return isShowing && base.IsVisible;
        }

        public bool IsDontShowAgainCheckboxChecked()
        {
            // IsChecked is a nullable bool, and an indeterminate (null) state counts as unchecked.
            if (!DontShowAgainCheckbox.IsChecked.HasValue) return false;
            return DontShowAgainCheckbox.IsChecked.Value;
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // Clears the flag when the window closes by any route, including the title-bar button.
            isShowing = false;
            Close();
        }

    }
}
