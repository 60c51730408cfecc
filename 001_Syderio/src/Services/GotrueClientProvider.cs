using System.Security.Cryptography;
using System.Text.Json;

namespace Syderio.Services
{
    /// <summary>
    /// Unknown means the plan named neither product.
    /// </summary>
    public enum PlanProduct { Unknown, FloDrive, SydeRio }

    /// <summary>
    /// Which proof came with a password reset.
    /// </summary>
    public enum ResetProofKind { Code, TokenHash, Session }

    /// <summary>
    /// The machine-saved sign-in credential, as one seam.
    /// </summary>
    internal interface ISavedPasswordStore
    {
        (string, string)? Read();
        /// <summary>
        /// Replaces whatever was saved before.
        /// </summary>
        void Write(string userName, string password);
        void Delete();
    }
}
