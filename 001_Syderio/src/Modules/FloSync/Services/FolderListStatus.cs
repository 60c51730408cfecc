/*
 * Missing is 0, so an unset FolderListStatus reads as Missing.
 */
namespace Syderio.Modules.FloSync.Services
{
    public enum FolderListStatus
    {
        Missing = 0,
        Ok = 1,
        Unreadable = 2
    }
}
