/*
 * Pairs a name with an untyped schema object as one immutable record value.
 */
namespace Syderio.Modules.AiAssistant.Services;

public sealed record AiStructuredOutputFormat(string Name, object Schema);
