/*
 * Cloud action to take: None, Connect or Disconnect; unset reads as None.
 */
namespace Syderio.Modules.FloSync.Services;

public enum CloudAction { None, Connect, Disconnect }
