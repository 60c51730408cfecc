/*
 * Bisync problem codes: None as the zero value, then three problems.
 */
namespace Syderio.Modules.FloSync.Services;

public enum BisyncProblem { None, NeedsResync, TooManyDeletes, AllFilesChanged }
