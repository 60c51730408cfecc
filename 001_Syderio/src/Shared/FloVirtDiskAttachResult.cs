/*
 * Carries a device path string and an AttachedNow flag, both settable.
 */
namespace Syderio.Shared
{
    public sealed class FloVirtDiskAttachResult
    {
        public string DevicePath { get; set; }

        public bool AttachedNow { get; set; }
    }
}
