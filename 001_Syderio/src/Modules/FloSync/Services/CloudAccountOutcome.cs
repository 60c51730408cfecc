/*
 * Six cloud account outcomes; an unset value reads as Ok.
 */
namespace Syderio.Modules.FloSync.Services;

public enum CloudAccountOutcome { Ok, Created, Adopted, Mismatch, Error, KeyChanged }
