/*
 * Declares the storage services, the company or personal scope, and the setup steps offered for
 * connecting storage.
 */
namespace Syderio.Modules.FloSync.Services
{
    public enum StorageKind
    {
        GoogleDrive = 0,
        OneDrive = 1,
        NetworkStorage = 2,
        Dropbox = 3,
        Box = 4,
        PCloud = 5,
        Mega = 6,
        AmazonS3 = 7,
        BackblazeB2 = 8
    }

    public enum StorageScope
    {
        Company = 0,
        Personal = 1
    }

    /// <summary>
    /// NotAvailable is 0, so an unset StorageStep reads as not available.
    /// </summary>
    public enum StorageStep
    {
        NotAvailable = 0,
        NotOwner = 1,
        ConnectCompanyCloud = 2,
        ConnectCompanyNas = 3,
        LinkPersonal = 4,
        ComingNext = 5
    }
}
