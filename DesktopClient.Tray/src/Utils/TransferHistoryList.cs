/*
 * Keeps a bounded, live-sorted history of file transfers for display. Items live in a
 * TrulyObservableCollection, so a Status or LastModified change on any item re-sorts TransfersView
 * through FileTransferItemComparer. Add trims the view back to the limit by dropping the
 * lowest-sorted entries, and ClearHistroy removes every entry that is not active.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;
using TorneTor.Model.Transfer;
using DesktopClient.Tray.Model;

namespace DesktopClient.Tray.Utils
{
    internal class TransferHistoryList
    {
        private readonly int limit;
        private readonly ObservableCollection<FileTransferItem> transfers;


        public TransferHistoryList(int limit)
        {
            transfers = new TrulyObservableCollection<FileTransferItem>();
            TransfersView = CreateSortingListCollectionView(transfers);
            this.limit = limit;
        }

        public ListCollectionView TransfersView { get; private set; }

        /// <summary>
        /// Only Pending and in progress (down or up) count as active.
        /// </summary>
        public int ActiveCount => transfers.Count(IsActive);

        public FileTransferItem Get(string entityId)
        {
            return transfers.FirstOrDefault(a => a.EntityId == entityId);
        }

        public void Remove(string entityId)
        {
            // Pairs each item with its index to find the first match. An unknown id leaves the
            // list unchanged.
            var index = transfers.Select((val, i) => new {val, i}).FirstOrDefault(a => a.val.EntityId == entityId)?.i;
            if (index != null)
            {
                transfers.RemoveAt((int) index);
            }
        }

        public void ClearHistroy()
        {
            // ToList takes a snapshot of the matches first, because removing from the collection
            // while enumerating it would throw.
            foreach (var transfer in transfers.Where(IsNotActive).ToList())
            {
                transfers.Remove(transfer);
            }
        }

        private static bool IsNotActive(FileTransferItem transfer)
        {
            return !IsActive(transfer);
        }

        private static bool IsActive(FileTransferItem transfer)
        {
            return transfer.Status == FileTransferStatus.Pending || transfer.Status == FileTransferStatus.InProgress || transfer.Status == FileTransferStatus.IN_PROGRESS_UP;
        }

        public void Add(FileTransferItem item)
        {
            transfers.Add(item);
            // Removal goes through the sorted view, so index limit is always the first entry past
            // the bound. With a limit of 3 and four items, the fourth in sort order (the
            // lowest-ranked one) is removed.
            while (TransfersView.Count > limit)
            {
                TransfersView.RemoveAt(limit);
            }
        }

        private static ListCollectionView CreateSortingListCollectionView(IEnumerable<FileTransferItem> items)
        {
            var doeSortKomisch = (ListCollectionView) CollectionViewSource.GetDefaultView(items);
            doeSortKomisch.CustomSort = new FileTransferItemComparer();
            doeSortKomisch.IsLiveSorting = true;
            return doeSortKomisch;
        }

        /// <summary>
        /// Sorts null last, then non-Completed items before Completed ones, and within the same
        /// status the newer LastModified first. For example, 11:00 sorts ahead of 10:00 because
        /// second.CompareTo(first) is positive. Two different non-Completed statuses compare as
        /// equal.
        /// </summary>
        public class FileTransferItemComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                return CompareInternal(x as FileTransferItem, y as FileTransferItem);
            }

            private static int CompareInternal(FileTransferItem first, FileTransferItem second)
            {
                if (first == null)
                {
                    return 1;
                }
                if (second == null)
                {
                    return -1;
                }

                if (first.Status == second.Status)
                {
                    return second.LastModified.CompareTo(first.LastModified);
                }

                if (first.Status == FileTransferStatus.Completed)
                {
                    return 1;
                }
                if (second.Status == FileTransferStatus.Completed)
                {
                    return -1;
                }
                return 0;
            }
        }
    }
}
