/*
 * Hosts the injected shell communication service on a named-pipe endpoint and shuts it down again.
 * Start builds and opens the host, Stop closes it, and Dispose calls Stop once. The host field is
 * the only state they share, so Stop before Start only logs.
 */
using System;
using System.ServiceModel;
using TorneTor.CommunicationService;
using TorneTor.CommunicationService.Service;
using log4net;
using log4net.Core;
using Ninject;

namespace TorneTor.Communication.Shell
{
    public class ShellDesktopCommunicationServer : ShellCommunicationServer, IDisposable
    {
        private log4net.ILog logger = LogManager.GetLogger(typeof(ShellDesktopCommunicationServer));

        private readonly ShellCommunicationService communicationService;
        private ServiceHost server;

        private bool disposed;

        [Inject]
        public ShellDesktopCommunicationServer(ShellCommunicationService communicationService)
        {
            this.communicationService = communicationService;
        }

        public void Start()
        {
            // Passing an object instance makes this one service object handle every call instead
            // of one created per call.
            server = new ServiceHost(communicationService);

            server.AddServiceEndpoint(typeof(ShellServiceInterface),
                new AclSecuredNamedPipeBinding(),
                CommunicationConfig.ShellCommunicationUrl);

            try
            {
                logger.Debug("Opening shell communication...");
                server.Open();
                logger.Debug("Shell communication opened");
            }
            catch (Exception e)
            {
                logger.Error(e);
                // Abort drops the failed host without waiting; the exception is logged and not
                // rethrown to the caller.
                server.Abort();
            }
        }

        public void Stop()
        {
            logger.Debug("Closing shell communication..");

            if (server != null)
            {
                // Close waits at most five seconds, and clearing the field makes a later Stop only
                // log.
                server.Close(TimeSpan.FromSeconds(5));
                server = null;
            }

            logger.Debug("Shell communication closed");
        }

        #region Dispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // Stop runs only on explicit disposal, since during finalization the host may
                // already be finalized.
                Stop();
            }

            disposed = true;
        }

        ~ShellDesktopCommunicationServer()
        {
            Dispose(false);
        }

        #endregion Dispose
    }
}
