/*
 * Value records pairing one audio event with a call family's observed evidence or with a
 * transition kind.
 */
using System;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// HasCallControl is nullable, so an unknown state stays distinct from false.
/// </summary>
internal readonly record struct CallFamilyObservation(string Family, CallAudioEventArgs Event, bool HasFamilyProcess, bool HasActiveAudio, bool HasAudibleAudio, bool? HasCallControl, DateTime ObservedUtc);

internal readonly record struct CallFamilyTransition(CallFamilyTransitionKind Kind, CallAudioEventArgs Event);
