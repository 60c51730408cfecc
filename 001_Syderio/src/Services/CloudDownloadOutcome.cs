/*
 * Four ends of a cloud download: verified, mismatch, stalled, or failed.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;

namespace Syderio.Services
{
    public enum CloudDownloadOutcome { Verified, Mismatch, Stalled, Failed }
}
