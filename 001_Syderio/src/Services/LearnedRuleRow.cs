using System;
using System.Data.Common;

namespace Syderio.Services;

/// <summary>One row of the Learning tab.</summary>
public sealed record LearnedRuleRow(
    string Tag,       // "Project name" or "Chat name"
    string Signal,    // the normalized name the rule is keyed on
    string Project,   // the project it sorts to
    int Hits,         // confirmations so far
    DateTime? LastConfirmedUtc,
    bool IsLapsed,    // a single confirmation that has aged past the lapse window
    int DaysUntilLapse);
