/*
 * Three-way state, None, Partly or Ticked; an unset value reads as None.
 */
namespace Syderio.Modules.FloSync.Services;

public enum AccessState { None, Partly, Ticked }
