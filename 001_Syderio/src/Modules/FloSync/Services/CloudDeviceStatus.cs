/*
 * Four cloud device statuses; an unset value reads as Off.
 */
namespace Syderio.Modules.FloSync.Services;

public enum CloudDeviceStatus { Off, Ok, NotSetUp, Unreadable }
