/*
 * Names the desktop shortcut and imports MoveFileExW, which Rename calls with no flags and reads
 * errors from.
 */
using System.Runtime.InteropServices;

namespace Syderio.Modules.FloSync.Services;

partial class DeletedBox
{
public const string ShortcutName = "FloDrive Deleted Items.lnk";

[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
private static extern bool MoveFileExW(string existing, string newName, uint flags);
}
