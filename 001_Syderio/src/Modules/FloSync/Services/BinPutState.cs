/*
 * Three outcomes for putting something in the bin; unset reads as Done.
 */
namespace Syderio.Modules.FloSync.Services;

public enum BinPutState { Done, NotDone, Lost }
