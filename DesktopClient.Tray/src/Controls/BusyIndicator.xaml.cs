/*
 * Runs the animations of a busy indicator only while it is shown. Each change of IsVisible starts
 * or stops every Storyboard found in the resources of the GridResources element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DesktopClient.Tray.Controls
{
    public partial class BusyIndicator : UserControl
    {
        public BusyIndicator()
        {
            InitializeComponent();
            IsVisibleChanged += IsVisibleChangedHandler;
        }

        /// <summary>
        /// Reacts to IsVisible changes but decides by the control's own Visibility. Only
        /// Visibility.Visible starts the animations, and Hidden or Collapsed stops them.
        /// </summary>
        private void IsVisibleChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Visibility == Visibility.Visible)
            {
                Start();
                return;
            }
            Stop();
        }

        private void Start()
        {
            foreach (var value in GridResources.Resources.Values)
            {
                if(value is Storyboard)
                {
                    (value as Storyboard).Begin();
                }
            }
        }

        private void Stop()
        {
            foreach (var value in GridResources.Resources.Values)
            {
                if (value is Storyboard)
                {
                    (value as Storyboard).Stop();
                }
            }
        }
    }
}
