/*
 * Four kinds of access target; an unset value reads as Pc.
 */
namespace Syderio.Modules.FloSync.Services;

public enum AccessTargetKind { Pc, Server, Cloud, Phone }
