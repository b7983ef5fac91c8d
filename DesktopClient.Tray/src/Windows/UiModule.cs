/*
 * Registers the UI types with Ninject. TrayIcon, TransferNotifier, the tour window, the main
 * window and Core are singletons, so every resolution returns the same instance. The settings,
 * update, about and search windows have no scope, so Ninject creates a new instance on each
 * resolution.
 */
using DesktopClient.Tray.Windows.About;
using DesktopClient.Tray.Windows.Main;
using DesktopClient.Tray.Windows.Search;
using DesktopClient.Tray.Windows.Settings;
using DesktopClient.Tray.Windows.Tour;
using DesktopClient.Tray.Windows.Tray;
using DesktopClient.Tray.Windows.Update;
using Ninject;
using Ninject.Modules;

namespace DesktopClient.Tray.Windows
{
    public class UiModule : NinjectModule
    {
        public override void Load()
        {
            Bind<TrayIcon>().ToSelf().InSingletonScope();
            Bind<TransferNotifier>().ToSelf().InSingletonScope();
            Bind<ITourWindow>().To<TourWindow>().InSingletonScope();
            Bind<IMainWindow>().To<MainWindow>().InSingletonScope();
            Bind<ISettingsWindow>().To<SettingsWindow>();
            Bind<IUpdateWindow>().To<UpdateWindow>();
            Bind<IAboutWindow>().To<AboutWindow>();
            Bind<ISearchWindow>().To<SearchWindow>();
            Bind<Core>().ToSelf().InSingletonScope();
        }
    }
}
