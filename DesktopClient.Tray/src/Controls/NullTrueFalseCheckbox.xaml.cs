/*
 * Checkbox whose click never yields the indeterminate state: null becomes true, and true and false
 * swap.
 */
using System.Windows.Controls;

namespace DesktopClient.Tray.Controls
{
    public partial class NullTrueFalseCheckbox : CheckBox
    {
        public NullTrueFalseCheckbox()
        {
            InitializeComponent();
        }

        protected override void OnToggle() {
            if (IsChecked == null) {
                IsChecked = true;
            } else {
                IsChecked = !IsChecked;
            }
        }
    }
}
