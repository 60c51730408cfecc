// Syderio.Services/CompanyEngineAnswer.cs
// The company's file-sync engine and drive letter as read from the cloud.
namespace Syderio.Services
{
    /// <summary>
    /// The cloud's answer for one company. <c>Known</c> is false when the
    /// answer could not be read.
    /// </summary>
    internal sealed record CompanyEngineAnswer(string Engine, bool Known, char? Letter = null)
    {
        /// <summary>True when the company's engine is FloSync.</summary>
        public bool IsFloSync => string.Equals(Engine, "flosync", StringComparison.Ordinal);
    }
}
