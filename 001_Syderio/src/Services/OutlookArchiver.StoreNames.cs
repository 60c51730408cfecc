/*
 * Lists the display names of every Outlook store the connected session exposes, with the default
 * store first and the rest sorted by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Syderio.Services
{
    public partial class OutlookArchiver : IDisposable
    {
        public List<string> GetStoreNames()
        {
            if (_outlookApp == null) throw new InvalidOperationException("Not connected to Outlook");
            var session = _outlookApp.GetNamespace("MAPI");
            var defaultStoreObj = session.DefaultStore;
            // With no default store or ID, this is empty, so any store whose ID is also missing
            // counts as default.
            string defaultStoreId = (defaultStoreObj != null ? defaultStoreObj.StoreID : null) as string ?? "";
            var stores = session.Stores;
            var names = new List<(string name, bool isDefault)>();
            // Outlook's Stores collection is indexed from 1, not 0.
            for (int i = 1; i <= stores.Count; i++)
            {
                dynamic? store = null;
                try
                {
                    // A store that throws while being read is skipped and left out of the result.
                    store = stores[i];
                    string name = store.DisplayName as string ?? "(unnamed)";
                    string storeId = store.StoreID as string ?? "";
                    bool isDefault = storeId == defaultStoreId;
                    names.Add((name, isDefault));
                }
                catch { }
                finally
                {
                    // Each store's COM reference is released, whether it was read or skipped.
                    if (store != null) Marshal.ReleaseComObject(store);
                }
            }
            Marshal.ReleaseComObject(stores);
            // Sort: default store first, then alphabetically
            return names.OrderByDescending(x => x.isDefault).ThenBy(x => x.name, StringComparer.OrdinalIgnoreCase).Select(x => x.name).ToList();
        }
    }
}
