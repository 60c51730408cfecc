/*
 * Bring-in steps numbered 1 to 8 in order, so a default zero matches no step.
 */
namespace Syderio.Modules.FloSync.Services;

public enum BringInStep { Pick = 1, Name = 2, Where = 3, ServerCopy = 4, Who = 5, Summary = 6, Working = 7, Done = 8 }
