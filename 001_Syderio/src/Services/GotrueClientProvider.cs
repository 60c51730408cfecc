using System.Security.Cryptography;
using System.Text.Json;

namespace Syderio.Services
{
    /// <summary>
    /// Unknown means the plan named neither product.
    /// </summary>
    public enum PlanProduct { Unknown, FloDrive, SydeRio }

    /// <summary>
    /// The machine-saved sign-in credential, as one seam.
    /// </summary>
    internal interface ISavedPasswordStore
    {
        (string ClientName, string Password)? Read();
        /// <summary>
        /// Replaces whatever was saved before.
        /// </summary>
        void Write(string userName, string password);
        void Delete();
    }
}
