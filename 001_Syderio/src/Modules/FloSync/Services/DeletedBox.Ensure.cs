using System.Linq;

namespace Syderio.Modules.FloSync.Services;

partial class DeletedBox
{
    /// <summary>Drops an entry from the list without touching any folder. True when the entry is not listed any more.</summary>
    public bool Forget(string entryId)
    {
        lock (_lock)
        {
            var entries = Load(out _);
            if (entries == null) return false;
            // An id that is not listed counts as already forgotten, so nothing is saved.
            if (entries.RemoveAll(x => x.Id == entryId) == 0) return true;
            try
            {
                Save(entries);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
