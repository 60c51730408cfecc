/*
 * A send's fate: sent, failed for good, or one of three retry timings.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Syderio.Services
{
    public enum MailSendDisposition
    {
        Sent,
        FailedPermanent,
        RetryNextDay,
        RetryWhenSignedIn,
        RetrySoon
    }
}
