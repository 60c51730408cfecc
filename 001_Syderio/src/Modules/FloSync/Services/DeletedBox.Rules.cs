/*
 * Recover compares each entry's state with whether its box folder and its old place exist, and
 * repairs what a stop left half done. It finishes or drops Moving entries, turns Restoring entries
 * back to Boxed or drops them, and retries the lock on other entries. Any change is saved once at
 * the end. Entries already back in their old place stay in the index and are returned for the
 * caller to handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;

namespace Syderio.Modules.FloSync.Services;

partial class DeletedBox
{
    /// <summary>Puts right the moves a stop left unfinished and locks the folders that are not locked yet. Returns the entries that were already moved back to their old place.</summary>
    public IReadOnlyList<DeletedBoxEntry> Recover()
    {
        var gone = new List<DeletedBoxEntry>();
        lock (_lock)
        {
            try
            {
                var items = Load(out _);
                if (items == null) return gone;
                var changed = false;
                // A snapshot is walked because entries are removed or replaced during the loop.
                foreach (var entry in items.ToList())
                {
                    var box = BoxPath(entry);
                    var target = TargetPath(entry);
                    var inBox = Directory.Exists(box);
                    var back = Directory.Exists(target);

                    switch (entry.State)
                    {
                        case DeletedBoxState.Moving:
                            // The box folder exists, so the rename happened before the stop. For a
                            // single file, the box is the folder made to hold it.
                            if (inBox)
                            {
                                Replace(items, FinishIn(entry));
                                changed = true;
                                FloSyncLog.WriteInfo("[FloSync] " + entry.Name + " was moved into FloDrive Deleted Items before a stop; finished now.");
                            }
                            else
                            {
                                // Nothing was moved: the entry is dropped and the move is tried again.
                                items.Remove(entry);
                                changed = true;
                                FloSyncLog.WriteInfo("[FloSync] " + entry.Name + " was not moved into FloDrive Deleted Items before a stop; it is tried again.");
                            }
                            break;

                        case DeletedBoxState.Restoring:
                            // The folder is still in the box and its old place is empty, so the
                            // rename never happened. The restore request fields are cleared along
                            // with the state change.
                            if (inBox && !back)
                            {
                                Replace(items, entry with { State = DeletedBoxState.Boxed, RestoreRequestId = null, RestoreBy = null });
                                changed = true;
                            }
                            else if (!inBox && back)
                            {
                                // The rename back happened. The entry is not removed here; the
                                // caller receives it.
                                gone.Add(entry);
                            }
                            else if (!inBox && !back)
                            {
                                // Neither copy is there (removed by someone else meanwhile): nothing left to do.
                                items.Remove(entry);
                                changed = true;
                                FloSyncLog.WriteWarn("[FloSync] " + entry.Name + " is neither in FloDrive Deleted Items nor in its old place (" + target + ").");
                            }
                            // When both the box folder and the old place exist, the entry is left
                            // in Restoring unchanged.
                            break;

                        default:
                            // A lock that fails again leaves Locked false, so the next call
                            // retries it.
                            if (inBox && !entry.Locked && _security.Lock(box) == null)
                            {
                                Replace(items, entry with { Locked = true });
                                changed = true;
                            }
                            break;
                    }
                }
                // On any exception, including one from this save, a warning is logged and only
                // what gone held by then is returned.
                if (changed) Save(items);
            }
            catch (Exception ex) { FloSyncLog.WriteWarn("[FloSync] FloDrive Deleted Items could not be checked: " + ex.Message); }
        }
        return gone;
    }
}
