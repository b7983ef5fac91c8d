using TorneTor.Communication.Shell;
using TorneTor.Shortcuts;
using Ninject.Modules;

namespace TorneTor.Communication
{
    /// <summary>
    /// The shell service is one instance: the server hosts it and other services call it directly.
    /// </summary>
    public class CommunicationModule : NinjectModule
    {
        public override void Load()
        {
            Bind<ShellCommunicationServer>().To<ShellDesktopCommunicationServer>().InSingletonScope();
            Bind<ShellCommunicationService>().ToSelf().InSingletonScope();
            Bind<ShortcutsManager>().To<WshShortcutsManager>().InSingletonScope();
        }
    }
}
