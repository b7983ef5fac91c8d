using System.Collections.Generic;

namespace DesktopClient.Tray.Utils
{
    /// <summary>
    /// Receives the pending status updates that TransferHistoryUpdateQueue finds due.
    /// </summary>
    internal delegate void RefreshHandler(List<KeyValuePair<string, TransferHistoryUpdateQueue.StatusRefreshContext>> itemsToRefresh);
}
