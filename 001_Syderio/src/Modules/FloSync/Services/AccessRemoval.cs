/*
 * Five access-removal choices, None through Stop; an unset value reads as None.
 */
namespace Syderio.Modules.FloSync.Services;

public enum AccessRemoval { None, ConfigOnly, Wipe, Recycle, Stop }
