/*
 * Immutable email payload holding the recipient address and name, the subject, and plain-text and
 * HTML bodies.
 */
namespace Syderio.Modules.Personnel.Services.Payroll;

public sealed record DetailChangeEmail(string ToEmail, string ToName, string Subject, string Text, string Html);
