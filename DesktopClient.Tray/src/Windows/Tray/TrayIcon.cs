/*
 * Owns the notification area icon: its image reflects a sync Status, its context menu calls
 * ContextMenuActions, and its balloon tips appear one at a time. A request becomes the current
 * balloon through a compare-and-exchange on currentBalloonTip when none is showing. Otherwise it
 * is queued, unless its message equals the one on screen. When the shown balloon closes or is
 * clicked, the slot is cleared and the next queued balloon is shown; on a click the balloon's
 * action runs first. Each time the menu opens, its popup handler re-checks update settings and
 * stored OAuth data to show, hide or disable items.
 */
using TorneTor.Common.Config;
using TorneTor.Persistence.OAuth;
using TorneTor.Resources;
using DesktopClient.Tray.Model;
using Ninject;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using TorneTor.Utils;
using Localization = TorneTor.Localization;

namespace DesktopClient.Tray.Windows.Tray
{
    public class TrayIcon
    {
        /// <summary>
        /// One pending or shown balloon: its text, its tooltip icon, and an optional action run
        /// when it is clicked.
        /// </summary>
        private class BalloonContext
        {
            public string Message { get; set; }
            public ToolTipIcon Icon { get; set; }
            public Action OnClick { get; set; }
        }
        private readonly TimeSpan BUBBLE_DISPLAY_TIMEOUT = Constants.BubbleDisplayTimeout;

        private NotifyIcon icon = new NotifyIcon();
        /// <summary>
        /// Holds balloons requested while another is on screen; ConcurrentQueue allows enqueue and
        /// dequeue without a lock.
        /// </summary>
        private ConcurrentQueue<BalloonContext> queuedBalloons = new ConcurrentQueue<BalloonContext>();
        /// <summary>
        /// Null means no balloon is showing; it is only changed through Interlocked calls so the
        /// check and the claim happen as one step.
        /// </summary>
        private BalloonContext currentBalloonTip = null;
        private readonly OAuthPersistence oAuthPersistence;
        public bool IsIconVisible { get { return icon.Visible; } }
        private MenuItem checkForUpdatesMenuItem;
        private MenuItem logoutMenuItem;
        private MenuItem searchMenuItem;
        /// <summary>
        /// Nullable, so the first UpdateIconState call always applies, because null equals no
        /// Status value.
        /// </summary>
        private Status? status;

        [Inject]
        public TrayIcon(OAuthPersistence oAuthPersistence)
        {
            // Hidden until ShowTrayIcon or an icon state update makes it visible.
            icon.Visible = false;
            icon.BalloonTipClosed += ShowNextBalloonTip;
            icon.BalloonTipClicked += OnBalloonClick;
            BuildContextMenu();
            this.oAuthPersistence = oAuthPersistence;
        }

        private void OnBalloonClick(object sender, EventArgs e)
        {
            try
            {
                // Exceptions from the click action are swallowed so the queue still advances to
                // the next balloon.
                currentBalloonTip?.OnClick?.Invoke();
            }
            catch {  }
            ShowNextBalloonTip(sender, e);
        }

        private void ShowNextBalloonTip(object sender, EventArgs e)
        {
            // Cleared before dequeuing so that ShowBalloonTip's compare-and-exchange finds an
            // empty slot and shows the next context.
            Interlocked.Exchange(ref currentBalloonTip, null);
            BalloonContext context;
            if (queuedBalloons.TryDequeue(out context))
            {
                ShowBalloonTip(context);
            }
        }

        private void ShowIdle()
        {
            // A major OS version above 6 picks the assets with the 10 suffix; otherwise the plain
            // assets are used.
            if(Environment.OSVersion.Version.Major > 6)
                icon.Icon = new Icon(Assets.menu_sync_status_neutral10, SystemInformation.SmallIconSize);
            else
                icon.Icon = new Icon(Assets.menu_sync_status_neutral, SystemInformation.SmallIconSize);
            ShowTrayIcon();
        }

        private void ShowSyncing()
        {
            if (Environment.OSVersion.Version.Major > 6)
                icon.Icon = new Icon(Assets.menu_sync_status_syncing10, SystemInformation.SmallIconSize);
            else
                icon.Icon = new Icon(Assets.menu_sync_status_syncing, SystemInformation.SmallIconSize);
            ShowTrayIcon();
        }

        private void ShowError()
        {
            if (Environment.OSVersion.Version.Major > 6)
                icon.Icon = new Icon(Assets.menu_sync_status_error10, SystemInformation.SmallIconSize);
            else
                icon.Icon = new Icon(Assets.menu_sync_status_error, SystemInformation.SmallIconSize);
            ShowTrayIcon();
        }

        public void ShowTrayIcon()
        {
            if (icon != null)
            {
                icon.Visible = true;
            }
        }

        /// <summary>
        /// UpdateIconState also makes the icon visible through ShowIdle, unless the stored status
        /// is already UP_TO_DATE and it returns early.
        /// </summary>
        public void ShowTrayIconWithDefaultIconState()
        {
            ShowTrayIcon();
            UpdateIconState(Status.UP_TO_DATE);
        }

        public void UpdateIconState(Status status)
        {
            // For example, two SYNCING updates in a row create only one Icon; the second returns
            // here.
            if(status == this.status)
            {
                return;
            }
            if (status == Status.SYNCING)
            {
                ShowSyncing();
            }
            else if (status == Status.ERROR)
            {
                ShowError();
            }
            else
            {
                // Any status other than SYNCING and ERROR, including UP_TO_DATE, shows the neutral
                // image.
                ShowIdle();
            }
            this.status = status;
        }

        public void AddClickHandler(EventHandler handler)
        {
            icon.Click += handler;
        }

        public void ShowRunningNotification()
        {
            var balloonContext = new BalloonContext
            {
                Message = string.Format(Localization.Messages.AppRunningInBackground, Assets.ApplicationName),
                Icon = ToolTipIcon.None
            };
            ShowBalloonTip(balloonContext);
        }

        public void ShowErrorBalloonTip(string message)
        {
            var balloonContext = new BalloonContext
            {
                Message = message,
                Icon = ToolTipIcon.Error
            };
            ShowBalloonTip(balloonContext);
        }

        public void ShowInfoBalloonTip(string message, Action clickAction = null)
        {
            var balloonContext = new BalloonContext
            {
                Message = message,
                Icon = ToolTipIcon.None,
                OnClick = clickAction
            };
            ShowBalloonTip(balloonContext);
        }

        private void ShowBalloonTip(BalloonContext context)
        {
            // CompareExchange returns the previous value, so null means the slot was free and this
            // context is now the current balloon.
            if(Interlocked.CompareExchange(ref currentBalloonTip, context, null) == null)
            {
                // The timeout is converted to whole milliseconds, as NotifyIcon.ShowBalloonTip
                // takes an int.
                icon.ShowBalloonTip((int)BUBBLE_DISPLAY_TIMEOUT.TotalMilliseconds, Assets.ApplicationName, context.Message, context.Icon);
            } else if(currentBalloonTip?.Message != context.Message)
            {
                queuedBalloons.Enqueue(context);
            }
        }

        private void BuildContextMenu()
        {
            var menu = new ContextMenu();
            menu.MenuItems.Add(GetSearchMenuItem());
            menu.MenuItems.Add(GetPreferencesMenuItem());
            menu.MenuItems.Add(GetAboutMenuItem());
            menu.MenuItems.Add(GetHelpMenuItem());
            menu.MenuItems.Add(GetCheckForUpdatesMenuItem());
            // A "-" entry is drawn as a separator line in a WinForms context menu.
            menu.MenuItems.Add("-");
            menu.MenuItems.Add(GetLogOutMenuItem());
            menu.MenuItems.Add("-");
            menu.MenuItems.Add(GetQuitMenuItem());
            // The three stored item fields are updated on each popup, so their state follows
            // settings changed after the menu was built.
            menu.Popup += ContextMenu_Popup;
            icon.ContextMenu = menu;
        }

        private void ContextMenu_Popup(object sender, EventArgs e)
        {
            checkForUpdatesMenuItem.Visible = IsUpdatingEnabled();
            // Any stored OAuth data counts as a logged-in user; with none, logout is disabled and
            // search is hidden.
            bool noUserLoggedIn = oAuthPersistence.GetAllOAuthData().Count <= 0;
            logoutMenuItem.Enabled = !noUserLoggedIn;
            searchMenuItem.Visible = !noUserLoggedIn;
        }

        private bool IsUpdatingEnabled()
        {
            return !AppEnvironmentUtils.GetDisableUpdates();
        }

        private MenuItem GetSearchMenuItem()
        {
            searchMenuItem = new MenuItem
            {
                Text = Localization.Messages.Search
            };
            searchMenuItem.Click += delegate
            {
                ContextMenuActions.ShowSearchWindow();
            };
            return searchMenuItem;
        }

        private MenuItem GetPreferencesMenuItem()
        {
            MenuItem menuItem = new MenuItem
            {
                Text = Localization.Messages.Preferences
            };
            menuItem.Click += delegate
            {
                ContextMenuActions.ShowSettingsWindow();
            };
            return menuItem;
        }

        private MenuItem GetCheckForUpdatesMenuItem()
        {
            checkForUpdatesMenuItem = new MenuItem
            {
                Text = Localization.Messages.CheckForUpdates
            };
            checkForUpdatesMenuItem.Click += delegate
            {
                ContextMenuActions.CheckForUpdates();
            };
            return checkForUpdatesMenuItem;
        }

        private MenuItem GetAboutMenuItem()
        {
            MenuItem menuItem = new MenuItem
            {
                Text = Localization.Messages.About
            };
            menuItem.Click += delegate
            {
                ContextMenuActions.ShowAboutWindow();
            };
            return menuItem;
        }

        private MenuItem GetHelpMenuItem()
        {
            MenuItem menuItem = new MenuItem
            {
                Text = Localization.Messages.Help,
                Visible = ContextMenuActions.HasHelp
            };
            menuItem.Click += delegate
            {
                ContextMenuActions.ShowHelp();
            };
            return menuItem;
        }

        private MenuItem GetLogOutMenuItem()
        {
            logoutMenuItem = new MenuItem()
            {
                Text = Localization.Messages.Logout
            };
            logoutMenuItem.Click += delegate
            {
                ContextMenuActions.LogOut();
            };
            return logoutMenuItem;
        }

        private MenuItem GetQuitMenuItem()
        {
            MenuItem menuItem = new MenuItem
            {
                Text = string.Format(Localization.Messages.QuitApp, Assets.ApplicationName.Replace("&", "&&"))
            };
            menuItem.Click += delegate
            {
                ContextMenuActions.Quit();
            };
            return menuItem;
        }

        public void Hide()
        {
            if (icon != null)
            {
                // Only hides the icon; it keeps its image and menu, so ShowTrayIcon can make it
                // visible again.
                icon.Visible = false;
            }
        }
    }
}
