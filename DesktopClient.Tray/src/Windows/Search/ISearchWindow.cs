using TorneTor.Persistence.Registry;

namespace DesktopClient.Tray.Windows.Search
{
    public interface ISearchWindow : IShowableWindow
    {
        /// <summary>
        /// Null or a tenant searches the selected account; a collection or folder limits the
        /// search to it.
        /// </summary>
        RegistryEntry SearchScope { get; set; }

        bool IsVisible();
    }
}
