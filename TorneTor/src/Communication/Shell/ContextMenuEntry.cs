/*
 * Defines the fixed set of shell context menu entries, each an immutable combination of an action
 * type, a display label and a group. Instances are created only through the static fields here,
 * because the constructor is private. Equality and hashing use all three values, so two entries
 * with the same type, label and group compare equal under Equals and ==.
 */
using TorneTor.CommunicationService.Model;
using System;
using System.Collections.Generic;
using static TorneTor.Localization.Extensions;

namespace TorneTor.Communication.Shell
{
    class ContextMenuEntry
    {
        public ContextMenuActionType Type { get; private set; }

        public String Label { get; private set; }

        public ContextMenuActionGroup Group { get; private set; }

        private ContextMenuEntry(ContextMenuActionType type, String label, ContextMenuActionGroup group)
        {
            this.Type = type;
            this.Label = label;
            this.Group = group;
        }

        /// <summary>
        /// With unchecked, overflow wraps instead of throwing. Label?.GetHashCode() makes the inner
        /// sum nullable: when Label is null, that part is null, GetValueOrDefault turns it into 0,
        /// and the result is just Group.GetHashCode(). Otherwise the result is ((91 + type hash) *
        /// 7 + label hash) * 7 + group hash.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return ((13 * 7 + Type.GetHashCode()) * 7 + Label?.GetHashCode()).GetValueOrDefault() * 7
                    + Group.GetHashCode();
            }
        }

        public override bool Equals(object obj)
        {
            if (null == obj) return false;
            // Requiring the exact runtime type means an instance of a derived class never equals a
            // base instance, even with equal fields.
            if (GetType() != obj.GetType()) return false;
            var other = obj as ContextMenuEntry;
            // The type check above guarantees the cast succeeds. Labels are compared with string
            // value equality, so equal text in different string instances still matches.
            return (Type == other.Type) && (Label == other.Label) && (Group == other.Group);
        }

        /// <summary>
        /// Two nulls are equal, and a null on only one side is unequal. Otherwise the result comes
        /// from Equals, which also returns false for a null right-hand side.
        /// </summary>
        public static bool operator ==(ContextMenuEntry a, ContextMenuEntry b)
        {
            if (System.Object.ReferenceEquals(a, null))
            {
                return System.Object.ReferenceEquals(b, null);
            }

            return a.Equals(b);
        }

        public static bool operator !=(ContextMenuEntry a, ContextMenuEntry b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Each label is read from the localization members once, when the type is initialized.
        /// Later changes to what those members return are not reflected in these entries.
        /// </summary>
        public static readonly ContextMenuEntry DELETE = new ContextMenuEntry(ContextMenuActionType.DELETE, Delete, ContextMenuActionGroup.DOCUMENTS);
        public static readonly ContextMenuEntry REMOVE_FROM_COLLECTION = new ContextMenuEntry(ContextMenuActionType.REMOVE_FROM_COLLECTION, RemoveFromCollection, ContextMenuActionGroup.DOCUMENTS);
        public static readonly ContextMenuEntry ADD_TO_COLLECTION = new ContextMenuEntry(ContextMenuActionType.ADD_TO_COLLECTION, AddToCollection, ContextMenuActionGroup.DOCUMENTS);
        public static readonly ContextMenuEntry RETRY = new ContextMenuEntry(ContextMenuActionType.RETRY, TryAgain, ContextMenuActionGroup.DOCUMENTS);
        public static readonly ContextMenuEntry REVERT = new ContextMenuEntry(ContextMenuActionType.REVERT, RevertChanges, ContextMenuActionGroup.DOCUMENTS);
        public static readonly ContextMenuEntry SYNC_CHANGES = new ContextMenuEntry(ContextMenuActionType.SYNC_CHANGES, SyncToTarget, ContextMenuActionGroup.DOCUMENTS);
        public static readonly ContextMenuEntry UNSYNC_COLLECTION = new ContextMenuEntry(ContextMenuActionType.UNSYNC_COLLECTION, UnsyncExistingCollection, ContextMenuActionGroup.COLLECTIONS);
        public static readonly ContextMenuEntry WEBAPP = new ContextMenuEntry(ContextMenuActionType.WEBAPP, OpenInWebApp, ContextMenuActionGroup.COLLECTIONS);
        public static readonly ContextMenuEntry LINK = new ContextMenuEntry(ContextMenuActionType.LINK, Link, ContextMenuActionGroup.UTILITY);
        public static readonly ContextMenuEntry LOCK = new ContextMenuEntry(ContextMenuActionType.LOCK, TorneTor.Localization.Extensions.Lock, ContextMenuActionGroup.COLLECTIONS);
        public static readonly ContextMenuEntry UNLOCK = new ContextMenuEntry(ContextMenuActionType.UNLOCK, TorneTor.Localization.Extensions.Unlock, ContextMenuActionGroup.DOCUMENTS);
        public static readonly ContextMenuEntry MAKE_FILE_OFFLINE_AVAILABLE = new ContextMenuEntry(ContextMenuActionType.MAKE_FILE_OFFLINE_AVAILABLE, MakeOfflineAvailable, ContextMenuActionGroup.DOCUMENTS);
        public static readonly ContextMenuEntry REMOVE_LOCAL_COPY = new ContextMenuEntry(ContextMenuActionType.REMOVE_LOCAL_COPY, RemoveLocalCopy, ContextMenuActionGroup.DOCUMENTS);
        public static readonly ContextMenuEntry SYNC_COLLECTION = new ContextMenuEntry(ContextMenuActionType.SYNCED_COLLECTION, SyncCollection, ContextMenuActionGroup.DOCUMENTS);
        public static readonly ContextMenuEntry SETTINGS = new ContextMenuEntry(ContextMenuActionType.SETTINGS, TorneTor.Localization.Extensions.Settings, ContextMenuActionGroup.UTILITY);
        public static readonly ContextMenuEntry SYNC_FOLDER = new ContextMenuEntry(ContextMenuActionType.SYNC_FOLDER, TorneTor.Localization.Extensions.SyncFolder, ContextMenuActionGroup.DOCUMENTS);
        public static readonly ContextMenuEntry UNSYNC_FOLDER = new ContextMenuEntry(ContextMenuActionType.UNSYNC_FOLDER, TorneTor.Localization.Extensions.UnsyncFolder, ContextMenuActionGroup.DOCUMENTS);
        public static readonly ContextMenuEntry REPAIR = new ContextMenuEntry(ContextMenuActionType.REPAIR, Repair, ContextMenuActionGroup.DOCUMENTS);
        public static readonly ContextMenuEntry EMPTY_LOST_FOUND = new ContextMenuEntry(ContextMenuActionType.EMPTY_LOST_FOUND, EmptyLostFound, ContextMenuActionGroup.DOCUMENTS);
        public static readonly ContextMenuEntry SEARCH = new ContextMenuEntry(ContextMenuActionType.SEARCH, TorneTor.Localization.Extensions.Search, ContextMenuActionGroup.UTILITY);
        public static readonly ContextMenuEntry LOCK_AND_OPEN = new ContextMenuEntry(ContextMenuActionType.LOCK_AND_OPEN, LockAndOpen, ContextMenuActionGroup.COLLECTIONS);
        public static readonly ContextMenuEntry OPEN = new ContextMenuEntry(ContextMenuActionType.OPEN, TorneTor.Localization.Extensions.Open, ContextMenuActionGroup.COLLECTIONS);
        public static readonly ContextMenuEntry REPAIR_FOLDER_NAME = new ContextMenuEntry(ContextMenuActionType.REPAIR_FOLDER_NAME, RepairFolderNames, ContextMenuActionGroup.DOCUMENTS);
    }
}
