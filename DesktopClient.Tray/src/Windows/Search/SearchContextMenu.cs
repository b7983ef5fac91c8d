/*
 * Builds the WPF context menu items for a single search result. The registry persistence and
 * context-menu resource are resolved from the AppConfig.Bindings kernel when the object is
 * created. Items are ordered as open, show in Explorer, open in the web app, then lock or unlock,
 * then sync actions behind a separator when there are any, and finally a separator and the link
 * dialog. Lock and sync entries need a local registry entry found by the result's backend Id;
 * without one they are left out. After an action changes document state, the caller's
 * reloadContextMenu callback is invoked so the menu is rebuilt on its next opening.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorneTor;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using Ninject;
using Localization = TorneTor.Localization;

namespace DesktopClient.Tray.Windows.Search
{
    internal class SearchContextMenu
    {
        private readonly RegistryPersistence registryPersistence;
        private readonly ContextMenuResource contextMenuResource;

        public SearchContextMenu()
        {
            registryPersistence = AppConfig.Bindings.Get<RegistryPersistence>();
            contextMenuResource = AppConfig.Bindings.Get<ContextMenuResource>();
        }

        /// <summary>
        /// getPath is called only when Open or Show is clicked, not while the menu is built, so the
        /// path matches the selection at click time. A null searchResult yields an empty list.
        /// </summary>
        public IEnumerable<Control> CreateMenuItems(UiSearchResult searchResult, System.Func<string> getPath, System.Action reloadContextMenu)
        {
            List<Control> menuItems = new List<Control>();
            if (searchResult == null)
            {
                return menuItems;
            }
            //load the relevant registry entry from the DB
            RegistryEntry documentEntry = registryPersistence.LoadByBackendId(searchResult.Id).FirstOrDefault();

            menuItems.Add(CreateMenuItem(Localization.Extensions.Open, (s, a) => Open(getPath())));
            menuItems.Add(CreateMenuItem(Localization.Messages.ShowDocument, (s, a) => ShowInExplorer(getPath())));
            menuItems.Add(CreateMenuItem(Localization.Extensions.OpenInWebApp, (s, a) => contextMenuResource.OpenWebApp(searchResult.UserId, searchResult.Id)));
            //locking actions
            menuItems.AddRange(GetLockMenuItems(contextMenuResource, documentEntry, reloadContextMenu));
            //sync actions
            IEnumerable<Control> syncActions = GetSyncMenuItems(contextMenuResource, documentEntry, reloadContextMenu);
            // The separator is added only when at least one sync item exists, which avoids a stray
            // divider before the final separator.
            if (syncActions.Any())
            {
                menuItems.Add(new Separator());
                menuItems.AddRange(syncActions);
            }

            menuItems.Add(new Separator());
            menuItems.Add(CreateMenuItem(Localization.Extensions.Link, (object s, RoutedEventArgs a) => Notifications.ShowDocumentLinkDialogAsync(searchResult.UserId, searchResult.Id, searchResult.Filename, searchResult.Filename)));

            return menuItems;
        }

        /// <summary>
        /// A null path from getPath means no valid path is selected, and the click does nothing.
        /// </summary>
        private void ShowInExplorer(string path)
        {
            if (path != null)
            {
                // Explorer's /select switch opens the containing folder with the file highlighted.
                // The quotes keep paths with spaces as one argument.
                string argument = "/select, \"" + path + "\"";
                Process.Start("explorer.exe", argument);
            }
        }

        private void Open(string path)
        {
            if (path != null)
            {
                // Delegates to SearchResult.Open so that a failure is logged and reported the same
                // way as a double-click.
                SearchResult.Open(path);
            }
        }

        /// <summary>
        /// Lazy iterator: the Can* checks run when the sequence is enumerated, not when the method
        /// is called.
        /// </summary>
        private IEnumerable<Control> GetSyncMenuItems(ContextMenuResource resource, RegistryEntry documentEntry, System.Action reloadContextMenu)
        {
            if (documentEntry == null)
            {
                yield break;
            }
            if (resource.CanMakeOfflineAvailable(documentEntry))
            {
                yield return CreateMenuItem(Localization.Extensions.MakeOfflineAvailable, (s, a) =>
                {
                    resource.MakeDocumentOfflineAvailable(new RegistryEntry[] { documentEntry });
                    reloadContextMenu?.Invoke();
                });
            }
            if (resource.CanRemoveLocalCopy(documentEntry))
            {
                yield return CreateMenuItem(Localization.Extensions.RemoveLocalCopy, (object s, RoutedEventArgs a) =>
                {
                    // The menu is only reloaded when the call reports that copies were removed, so
                    // a refused or failed removal leaves the current menu valid.
                    bool removed = resource.InteractivelyRemoveLocalCopies(documentEntry);
                    if (removed)
                    {
                        reloadContextMenu?.Invoke();
                    }
                });
            }
        }

        /// <summary>
        /// Unlock is listed before Lock. Both are checked with isMultiselect false because the menu
        /// always acts on a single document.
        /// </summary>
        private IEnumerable<Control> GetLockMenuItems(ContextMenuResource resource, RegistryEntry documentEntry, System.Action reloadContextMenu)
        {
            if (documentEntry == null)
            {
                yield break;
            }
            if (resource.CanUnlock(documentEntry, isMultiselect: false))
            {
                yield return CreateMenuItem(Localization.Extensions.Unlock, (object s, RoutedEventArgs a) =>
                {
                    resource.UnlockDocuments(new RegistryEntry[] { documentEntry });
                    reloadContextMenu?.Invoke();
                });
            }
            if (resource.CanLock(documentEntry, isMultiselect: false))
            {
                yield return CreateMenuItem(Localization.Extensions.Lock, (object s, RoutedEventArgs a) =>
                {
                    resource.LockDocuments(new RegistryEntry[] { documentEntry });
                    reloadContextMenu?.Invoke();
                });
            }
        }

        /// <summary>
        /// Shared factory that wires one click handler per item; items have no icon or command
        /// binding.
        /// </summary>
        private static MenuItem CreateMenuItem(string header, RoutedEventHandler clickHandler)
        {
            MenuItem item = new MenuItem
            {
                Header = header
            };
            item.Click += clickHandler;
            return item;
        }
    }
}
