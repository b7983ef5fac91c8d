/*
 * Connects to the shell service over named pipes through BaseConnection and forwards a
 * settings-window request through PerformChannelOperation.
 */
using System.ServiceModel;
using TorneTor.CommunicationService;
using TorneTor.CommunicationService.Service;
using System.ServiceModel.Channels;
using TorneTor.CommunicationService.Connection;
using TorneTor.CommunicationService.Model;

namespace TorneTor.Communication.Shell
{
    public class CoreShellConnection : BaseConnection<ShellServiceInterface>
    {
        public void OpenSettingsWindow()
        {
            PerformChannelOperation(channel => channel.OpenSettingsWindow());
        }

        public override ChannelFactory<ShellServiceInterface> GetChannelFactory()
        {
            // The factory uses a NetNamedPipeBinding with default settings and the configured
            // shell communication URL.
            return new ChannelFactory<ShellServiceInterface>(new NetNamedPipeBinding(), CommunicationConfig.ShellCommunicationUrl);
        }
    }
}
