/*
 * Four access statuses, where an unset value reads as Ok rather than Missing.
 */
namespace Syderio.Modules.FloSync.Services;

public enum AccessStatus { Ok, Partial, Missing, Unreadable }
