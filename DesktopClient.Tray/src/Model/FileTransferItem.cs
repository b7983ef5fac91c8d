/*
 * Holds one file transfer as a bindable item. Status and LastModified raise PropertyChanged when
 * set, but the other properties do not. Equality is by value over all six data properties, and the
 * == and != operators route to Equals, so comparing two nulls, or a null with an item, gives the
 * expected result without throwing.
 */
using System;
using System.ComponentModel;
using TorneTor.Model.Transfer;
using log4net;

namespace DesktopClient.Tray.Model
{
    internal class FileTransferItem : INotifyPropertyChanged
    {
        private ILog logger = LogManager.GetLogger(typeof(FileTransferItem));
        private FileTransferStatus _status;
        private DateTime _lastModified;

        public event PropertyChangedEventHandler PropertyChanged;

        public string EntityId { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string TenantName { get; set; }

        public FileTransferStatus Status
        {
            get => _status;
            set
            {
                _status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Status"));
            }
        }

        public DateTime LastModified
        {
            get => _lastModified;
            set
            {
                _lastModified = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LastModified"));
            }
        }

        public bool HasIcon => false;

        /// <summary>
        /// Mixes the same six values that Equals compares, multiplying by 7 between steps in
        /// unchecked arithmetic so overflow wraps instead of throwing. Items that are equal
        /// therefore get the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = unchecked (13 * 7);
            hash = unchecked ((hash + EntityId?.GetHashCode() ?? 0) * 7);
            hash = unchecked ((hash + FileName?.GetHashCode() ?? 0) * 7);
            hash = unchecked ((hash + FilePath?.GetHashCode() ?? 0) * 7);
            hash = unchecked ((hash + TenantName?.GetHashCode() ?? 0) * 7);
            hash = unchecked (hash + Status.GetHashCode());
            hash = unchecked (hash * 7 + LastModified.GetHashCode());
            return hash;
        }

        public override bool Equals(object obj)
        {
            // The type check is exact, so an instance of a subclass never equals a base instance,
            // even with identical fields.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            var item = obj as FileTransferItem;
            return EntityId == item.EntityId &&
                   FileName == item.FileName &&
                   TenantName == item.TenantName &&
                   FilePath == item.FilePath &&
                   Status == item.Status &&
                   LastModified == item.LastModified;
        }
        
        public static bool operator ==(FileTransferItem a, FileTransferItem b)
        {
            // Casting to object makes this a reference comparison instead of a recursive call into
            // this operator.
            if ((object) a == null)
            {
                return (object) b == null;
            }
            return a.Equals(b);
        }

        public static bool operator !=(FileTransferItem a, FileTransferItem b)
        {
            return !(a == b);
        }
    }
}
