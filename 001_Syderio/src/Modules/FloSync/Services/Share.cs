/*
 * Declares what the share features call on. IShareCloud reads and writes settings, links and link
 * events. IShareContext gathers that cloud with the token store, the acting user, the drive
 * letter, local folder lists, path probing, the clock and logging. IShareNoticeMark keeps one
 * event id, and IShareTokenStore keeps a token per share id. ReadEventsAfter takes an action, an
 * earlier id and a limit, and LatestEventId returns a nullable id for an action.
 */
using System;
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services
{
    public interface IShareCloud
    {
        ShareRead<ShareSettings> ReadSettings();
        ShareWrite SaveSettings(ShareSettings settings);
        ShareRead<ShareLink> CreateLink(ShareLinkDraft draft);
        ShareWrite UpdateLink(Guid id, ShareLinkChange change);
        /// <summary>
        /// createdBy is nullable, so ReadLinks can be called with no creator.
        /// </summary>
        ShareRead<IReadOnlyList<ShareLink>> ReadLinks(Guid? createdBy);
        ShareRead<IReadOnlyList<ShareLink>> ReadLinksById(IReadOnlyCollection<Guid> ids);
        ShareRead<IReadOnlyList<ShareEvent>> ReadEvents(Guid shareId, int limit);
        ShareRead<IReadOnlyList<ShareEvent>> ReadEventsAfter(string action, long afterId, int limit);
        ShareRead<long?> LatestEventId(string action);
    }

    public interface IShareContext
    {
        IShareCloud Cloud { get; }
        IShareTokenStore Tokens { get; }
        ShareActor Actor();
        char DriveLetter { get; }
        IReadOnlyList<string> CompanyFoldersHere();
        IReadOnlyList<string> PersonalStorageHere();
        SharePathFacts Probe(string fullPath);
        /// <summary>
        /// UtcNow gives share code a time taken from the context rather than from the system clock.
        /// </summary>
        DateTime UtcNow { get; }
        string ThisPcName();
        void Log(string line);
    }

    public interface IShareNoticeMark
    {
        /// <summary>
        /// Load returns long?, so a caller must handle the case where no id comes back.
        /// </summary>
        long? Load();
        void Save(long lastEventId);
    }

    public interface IShareTokenStore
    {
        void Save(Guid shareId, string token);
        string Load(Guid shareId);
    }

    /// <summary>
    /// These action strings use underscores, while FloSyncHistoryKinds uses hyphens. As public
    /// consts, their text is compiled into callers.
    /// </summary>
    public static class ShareActions
    {
        public const string Open = "open";
        public const string PasswordOk = "password_ok";
        public const string PasswordFail = "password_fail";
        public const string Download = "download";
        public const string UploadReceived = "upload_received";
        public const string Refused = "refused";
        public const string UploadFiled = "upload_filed";
        public const string UploadBlocked = "upload_blocked";
        public const string UploadScanError = "upload_scan_error";
        public const string Expired = "expired";
        public const string Stopped = "stopped";
    }

    public enum ShareCardState
    {
        Working = 0,
        Refused = 1,
        NotSetUp = 2,
        Failed = 3,
        Ready = 4,
        Stopped = 5
    }

    public enum ShareEntryKind
    {
        File = 0,
        Resilio = 1,
        Stub = 2,
        Folder = 3,
        Link = 4,
        Unreadable = 5
    }

    public enum ShareLinkStatus
    {
        Live = 0,
        Stopped = 1,
        Expired = 2
    }

    public static class ShareWho
    {
        public const string Managers = "managers";
        public const string Everyone = "everyone";
    }
}
