/*
 * Keeps at most one open window per key. A key is forgotten once its window raises Closed, so that
 * key can be tracked again afterwards.
 */
using System.Collections.Concurrent;
using System.Windows;

namespace DesktopClient.Tray.Utils
{
    internal class OpenWindowTracker<T>
    {
        private ConcurrentDictionary<T, Window> windows = new ConcurrentDictionary<T, Window>();

        public Window GetWindowForKey(T key)
        {
            windows.TryGetValue(key, out var window);
            return window;
        }

        /// <summary>
        /// Returns false and tracks nothing if the window is not yet initialized or if the key
        /// already has a window.
        /// </summary>
        public bool TrackWindowWithKey(T key, Window window)
        {
            if (!window.IsInitialized)
            {
                return false;
            }
            if (!windows.TryAdd(key, window))
            {
                return false;
            }
            window.Closed += (sender, eventHandler) => RemoveWindow(key);
            return true;
        }

        private void RemoveWindow(T key)
        {
            windows.TryRemove(key, out var _);
        }
    }

}
