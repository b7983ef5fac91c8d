/*
 * Collects pending status updates per transfer id and, on each tick of a dispatcher timer, hands
 * the ones older than the refresh interval to OnRefreshRequired. The timer starts with the first
 * Add and stops once Remove empties the queue. Entries stay queued and are reported on every tick
 * until they are removed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using TorneTor.Model.Transfer;

namespace DesktopClient.Tray.Utils
{
    internal class TransferHistoryUpdateQueue
    {
        public RefreshHandler OnRefreshRequired;
        private readonly DispatcherTimer dispatcherTimer;
        private readonly TimeSpan refreshInterval;
        private ConcurrentDictionary<string, StatusRefreshContext> pendingStatusUpdates = new ConcurrentDictionary<string, StatusRefreshContext>();

        public TransferHistoryUpdateQueue(TimeSpan refreshInterval)
        {
            this.refreshInterval = refreshInterval;

            dispatcherTimer = new DispatcherTimer {Interval = refreshInterval};
            dispatcherTimer.Tick += (sender, e) => OnRefreshRequired?.Invoke(GetItemsToRefresh());
        }

        public void Add(DesktopClient.Tray.Model.FileTransferItem existingEntry, FileTransferDirection direction, FileTransferStatus fileTransferStatus)
        {
            // Keyed by EntityId, so a newer update for the same transfer replaces the older one.
            // The entry's age is measured from the item's LastModified at the moment of this call.
            pendingStatusUpdates[existingEntry.EntityId] = new StatusRefreshContext
            {
                Status = fileTransferStatus,
                LastModified = existingEntry.LastModified,
                Direction = direction
            };
            if (!dispatcherTimer.IsEnabled)
            {
                dispatcherTimer.Start();
            }
        }

        public void Remove(string entityId)
        {
            pendingStatusUpdates.TryRemove(entityId, out var _);
            if (pendingStatusUpdates.Count == 0)
            {
                dispatcherTimer.Stop();
            }
        }

        public List<KeyValuePair<string, StatusRefreshContext>> GetItemsToRefresh()
        {
            var now = DateTime.Now;
            // With a 2-second interval, an entry last modified 3 seconds ago is returned, while
            // one modified 1 second ago waits for a later tick.
            return pendingStatusUpdates.Where(a => now - a.Value.LastModified > refreshInterval).ToList();
        }

        public class StatusRefreshContext
        {
            public FileTransferStatus Status { get; set; }
            public DateTime LastModified { get; set; }
            public FileTransferDirection Direction { get; set; }
        }
    }
}
