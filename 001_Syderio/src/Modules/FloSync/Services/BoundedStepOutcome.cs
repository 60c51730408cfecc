/*
 * Four outcomes of a bounded step; an unset value reads as Done.
 */
namespace Syderio.Modules.FloSync.Services;

public enum BoundedStepOutcome { Done, TookTooLong, NotAnswered, Failed }
