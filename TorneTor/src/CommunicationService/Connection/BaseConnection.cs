using System;
using System.ServiceModel;

namespace TorneTor.CommunicationService.Connection
{
    /// <summary>
    /// Client side of a WCF service: each operation opens a channel, and closes it when the call
    /// succeeded or aborts it when it failed, as a faulted channel cannot be closed.
    /// </summary>
    public abstract class BaseConnection<T>
    {
        public abstract ChannelFactory<T> GetChannelFactory();

        protected void PerformChannelOperation(Action<T> operation)
        {
            var factory = GetChannelFactory();
            var channel = factory.CreateChannel();
            try
            {
                operation(channel);
                ((IClientChannel)channel).Close();
                factory.Close();
            }
            catch
            {
                ((IClientChannel)channel).Abort();
                factory.Abort();
                throw;
            }
        }
    }
}
