/*
 * Three bring-in modes; an unset value reads as MoveIntoQ.
 */
namespace Syderio.Modules.FloSync.Services;

public enum BringInMode { MoveIntoQ, LinkInPlace, AlreadyOnQ }
