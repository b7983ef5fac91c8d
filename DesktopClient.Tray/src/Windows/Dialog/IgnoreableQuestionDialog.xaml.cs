/*
 * Question dialog that also shows the "don't show again" checkbox.
 */
using System.Windows;


namespace DesktopClient.Tray.Windows.Dialog
{
    public class IgnoreableQuestionDialog : QuestionDialog
    {
        public IgnoreableQuestionDialog()
        {
            this.DontShowAgainCheckbox.Visibility = Visibility.Visible;
        }
    }
}
