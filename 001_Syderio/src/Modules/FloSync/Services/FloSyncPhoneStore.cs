/*
 * Defines how phone entries are read and changed. Read may be forced, and every write takes a
 * mayEdit or isOwner flag from the caller along with the phone or user it affects.
 */
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services
{
    public enum PhoneReadStatus
    {
        Ok = 0,
        NotSetUp = 1,
        Unreadable = 2
    }

    public interface IPhoneStore
    {
        bool CanWrite { get; }
        PhoneListRead Read(bool force = false);
        PhoneWriteResult SaveFolders(string phoneId, IReadOnlyList<string> folders, string changedBy, bool mayEdit);
        PhoneWriteResult UseDefault(string phoneId, bool mayEdit);
        PhoneWriteResult Remove(string phoneId, string removedBy, bool isOwner);
        PhoneWriteResult SignOutEverywhere(string userId, bool isOwner);
    }
}
