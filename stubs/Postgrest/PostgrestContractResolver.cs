// Stands in for the Supabase C# client's PostgrestContractResolver (package "postgrest-csharp", not
// served by any registry): how Newtonsoft.Json reads and writes a model as a table row.
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Supabase.Postgrest;

/// <summary>
/// On a model, each property marked [Column] or [PrimaryKey] goes under its column name and every
/// other property is left out. Date and time columns are read by this resolver itself, as UTC,
/// whatever the caller's global serializer settings say. Other classes keep Newtonsoft's defaults.
/// </summary>
public class PostgrestContractResolver : DefaultContractResolver
{
    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        JsonProperty property = base.CreateProperty(member, memberSerialization);
        if (member.DeclaringType == null || !typeof(BaseModel).IsAssignableFrom(member.DeclaringType))
        {
            return property;
        }
        string? column = member.GetCustomAttribute<ColumnAttribute>()?.ColumnName
            ?? member.GetCustomAttribute<PrimaryKeyAttribute>()?.ColumnName;
        if (column == null)
        {
            property.Ignored = true;
            return property;
        }
        property.PropertyName = column;
        if (property.PropertyType == typeof(DateTime) || property.PropertyType == typeof(DateTime?))
        {
            property.Converter = new UtcDateTimeConverter();
        }
        return property;
    }

    /// <summary>
    /// Reads "2026-03-01" or "2026-03-01T10:00:00+02:00" as a UTC DateTime (a value without an
    /// offset is taken as UTC) and writes ISO 8601 round-trip text.
    /// </summary>
    private sealed class UtcDateTimeConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) =>
            objectType == typeof(DateTime) || objectType == typeof(DateTime?);

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    if (objectType == typeof(DateTime))
                    {
                        throw new JsonSerializationException($"Null cannot be read into a DateTime at {reader.Path}.");
                    }
                    return null;
                case JsonToken.Date:
                    return reader.Value switch
                    {
                        DateTimeOffset offset => offset.UtcDateTime,
                        DateTime date when date.Kind == DateTimeKind.Unspecified => DateTime.SpecifyKind(date, DateTimeKind.Utc),
                        DateTime date => date.ToUniversalTime(),
                        _ => throw new JsonSerializationException($"Unreadable date at {reader.Path}."),
                    };
                case JsonToken.String:
                    return DateTime.Parse((string)reader.Value!, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                default:
                    throw new JsonSerializationException($"Unexpected {reader.TokenType} for a date at {reader.Path}.");
            }
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            if (value is DateTime date)
            {
                writer.WriteValue(date.ToString("o", CultureInfo.InvariantCulture));
            }
            else
            {
                writer.WriteNull();
            }
        }
    }
}
