using TorneTor.Common.Config;
using TorneTor.Resource;
using TorneTor.Rest.Clients.HealthCheck;
using TorneTor.Rest.Exceptions;
using log4net;
using Ninject;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TorneTor.Service
{
    /// <summary>
    /// Knows whether the backend can be reached. From its first resolution on it asks the health
    /// check at the connectivity check interval, with the proxy settings of the client; anyone
    /// who meets a connection error may set IsConnectedToBackend to false until the next check.
    /// OnConnectivityChanged is raised only when the state really changes.
    /// </summary>
    public class ConnectivityTracker
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(ConnectivityTracker));

        private readonly IHealthCheckRestClient healthCheckRestClient;
        private readonly SettingsResource settingsResource;
        private readonly Timer checkTimer;
        private readonly object stateLock = new object();
        private int checkRunning;
        private bool isConnectedToBackend = true;

        public event ConnectivityStateChangeHandler OnConnectivityChanged;

        [Inject]
        public ConnectivityTracker(IHealthCheckRestClient healthCheckRestClient, SettingsResource settingsResource)
        {
            this.healthCheckRestClient = healthCheckRestClient;
            this.settingsResource = settingsResource;
            var interval = Constants.ConnectivityCheckInterval;
            checkTimer = new Timer(_ => CheckConnectivity(), null, interval, interval);
        }

        public bool IsConnectedToBackend
        {
            get { return isConnectedToBackend; }
            set
            {
                lock (stateLock)
                {
                    if (isConnectedToBackend == value)
                    {
                        return;
                    }
                    isConnectedToBackend = value;
                }
                logger.InfoFormat("Connection to the backend {0}.", value ? "established" : "lost");
                OnConnectivityChanged?.Invoke(value);
            }
        }

        public void ThrowIfNotConnected()
        {
            if (!IsConnectedToBackend)
            {
                throw new NotConnectedException("Not connected to the backend.", null);
            }
        }

        /// <summary>
        /// True when the exception or one of its inner exceptions says that the backend could not
        /// be reached. An HTTP error answer means the backend was reached, so it does not count.
        /// </summary>
        public static bool IsConnectionError(Exception e)
        {
            for (var current = e; current != null; current = current.InnerException)
            {
                if (current is NotConnectedException || current is SocketException)
                {
                    return true;
                }
                if (current is WebException webException && webException.Status != WebExceptionStatus.ProtocolError)
                {
                    return true;
                }
                if (current is AggregateException aggregateException)
                {
                    foreach (var inner in aggregateException.InnerExceptions)
                    {
                        if (IsConnectionError(inner))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private void CheckConnectivity()
        {
            // A check that takes longer than the interval is not run twice at once.
            if (Interlocked.CompareExchange(ref checkRunning, 1, 0) != 0)
            {
                return;
            }
            try
            {
                IsConnectedToBackend = healthCheckRestClient.IsConnectionWorking(settingsResource.UseDefaultProxy, settingsResource.ProxyUserName, settingsResource.ProxyPassword);
            }
            catch (Exception e)
            {
                logger.Debug("Connectivity check failed.", e);
                IsConnectedToBackend = false;
            }
            finally
            {
                checkRunning = 0;
            }
        }
    }
}
