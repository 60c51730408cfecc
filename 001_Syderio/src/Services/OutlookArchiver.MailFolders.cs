using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Syderio.Services
{
    /// <summary>
    /// Outlook integration using late binding via COM.
    /// No compile-time reference to Outlook required.
    /// </summary>
    public partial class OutlookArchiver : IDisposable
    {
        /// <summary>
        /// Get ALL mail folders in all stores (for folder browser).
        /// Returns tuples of (Name, EntryId).
        /// </summary>
        public List<(string Name, string EntryId)> GetAllMailFolders()
        {
            // Callers must connect to Outlook first.
            if (_outlookApp == null)
                throw new InvalidOperationException("Not connected to Outlook");

            var ns = _outlookApp.GetNamespace("MAPI");
            var folders = new List<(string Name, string EntryId)>();

            // Get default store to determine main mailbox
            var defaultStore = ns.DefaultStore;
            // An empty id when there is no default store means only a store whose own StoreID is
            // missing or empty is treated as the main mailbox.
            string defaultStoreId = defaultStore?.StoreID as string ?? "";

            var stores = ns.Stores;
            int storeCount = stores.Count;

            // COM collections are 1-based, so the loop runs from 1 to Count inclusive.
            for (int i = 1; i <= storeCount; i++)
            {
                // Declared outside the try so the finally block can release a store even when
                // reading it throws.
                dynamic? store = null;
                try
                {
                    store = stores[i];
                    string storeId = store.StoreID as string ?? "";

                    // For main mailbox, start from the default Inbox
                    bool isMainStore = (storeId == defaultStoreId);

                    if (isMainStore)
                    {
                        // Only the main mailbox is listed from the Inbox, so its folders outside
                        // the Inbox are not offered.
                        var inbox = ns.GetDefaultFolder(6); // olFolderInbox
                        CollectSubfolders(inbox, folders);
                        Marshal.ReleaseComObject(inbox);
                    }
                    else
                    {
                        var root = store.GetRootFolder();
                        CollectSubfolders(root, folders);
                        Marshal.ReleaseComObject(root);
                    }
                }
                catch (Exception)
                {
                    // Skip stores we can't access
                    continue;
                }
                finally
                {
                    if (store != null)
                        Marshal.ReleaseComObject(store);
                }
            }

            Marshal.ReleaseComObject(stores);
            if (defaultStore != null)
                Marshal.ReleaseComObject(defaultStore);
            return folders;
        }
    }
}
