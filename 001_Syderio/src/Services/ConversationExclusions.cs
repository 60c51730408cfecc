using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Syderio.Data;

namespace Syderio.Services;

/// <summary>
/// The conversations (chat titles) this computer is never to record, kept in the settings as one
/// list. Names compare without regard to case or surrounding spaces.
/// </summary>
public static class ConversationExclusions
{
    private const string SettingKey = "Privacy.ExcludedConversations";

    /// <summary>Raised after the list was saved or grew, so data already kept for a listed chat can be cleared.</summary>
    public static event Action? Changed;

    public static List<string> Load(SyderioDatabase db)
    {
        var stored = db.GetSetting(SettingKey);
        if (string.IsNullOrWhiteSpace(stored)) return new List<string>();
        try { return JsonSerializer.Deserialize<List<string>>(stored) ?? new List<string>(); }
        catch (JsonException) { return new List<string>(); }
    }

    /// <summary>Replaces the whole list; blanks and repeats are left out.</summary>
    public static void Save(SyderioDatabase db, IReadOnlyList<string> conversations)
    {
        var clean = new List<string>();
        foreach (var c in conversations.Select(c => (c ?? "").Trim()).Where(c => c.Length > 0))
            if (!clean.Contains(c, StringComparer.OrdinalIgnoreCase)) clean.Add(c);
        db.SetSetting(SettingKey, JsonSerializer.Serialize(clean));
        Changed?.Invoke();
    }

    /// <summary>Adds one conversation; false when it was blank or already listed.</summary>
    public static bool Add(SyderioDatabase db, string conversation)
    {
        var name = (conversation ?? "").Trim();
        if (name.Length == 0) return false;
        var list = Load(db);
        if (list.Contains(name, StringComparer.OrdinalIgnoreCase)) return false;
        list.Add(name);
        Save(db, list);
        return true;
    }
}
