/*
 * Five results of a cloud delete step; an unset value reads as Done.
 */
namespace Syderio.Modules.FloSync.Services;

public enum CloudDeleteStep { Done, NotHere, Busy, Failed, AccountAway }
