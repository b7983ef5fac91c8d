/*
 * Runs a connection check off the UI thread and reports the outcome as a notification.
 * TestConnection disables the control and hands the proxy flag and credentials to a
 * BackgroundWorker. The worker resolves the health-check client and calls it, turning any
 * exception into false. The completion handler then shows a valid or invalid message and enables
 * the control again.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;

using TorneTor.Localization;
using static TorneTor.Notifications;
using TorneTor.Resources;
using TorneTor.Rest.Clients.HealthCheck;

using Ninject;

namespace DesktopClient.Tray.Controls {

    public partial class ConnectionTestButton : UserControl
    {
        /// <summary>
        /// One worker is reused for every test, and its handlers are attached once in the
        /// constructor.
        /// </summary>
        private readonly BackgroundWorker worker = new BackgroundWorker();

        public ConnectionTestButton()
        {
            InitializeComponent();

            worker.DoWork += Worker_DoWork;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var args = e.Argument as WorkerArguments;
            e.Result = IsConnectionValid(args.UseDefaultProxy, args.Username, args.Password);
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Completion runs on the thread that started the worker, here the UI thread, so the
            // notification and IsEnabled can be touched directly.
            if ((bool)e.Result)
            {
                ShowNotificationWindow.Invoke(Messages.TestConnection, string.Format(Messages.TestConnectionValid, Assets.ApplicationName));
            }
            else
            {
                ShowNotificationWindow.Invoke(Messages.TestConnection, string.Format(Messages.TestConnectionInvalid, Assets.ApplicationName));
            }
            IsEnabled = true;
        }

        public void TestConnection(bool useDefaultProxy, string username, string password)
        {
            DoTestConnection(useDefaultProxy, username, password);
        }

        private void DoTestConnection(bool useDefaultProxy, string username, string password)
        {
            // Disabling first keeps the user from starting a second run while the worker is busy;
            // BackgroundWorker throws if RunWorkerAsync is called during a run.
            IsEnabled = false;
            worker.RunWorkerAsync(new WorkerArguments
            {
                UseDefaultProxy = useDefaultProxy,
                Username = username,
                Password = password
            });
        }

        private bool IsConnectionValid(bool useDefaultProxy, string userName, string password)
        {
            try
            {
                // The client is resolved from the Ninject kernel on each call and runs on the
                // worker thread; any failure, such as a network error, counts as an invalid
                // connection.
                return AppConfig.Bindings.Get<IHealthCheckRestClient>().IsConnectionWorking(useDefaultProxy, userName, password);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private class WorkerArguments
        {
            public bool UseDefaultProxy { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
        }
    }
}
