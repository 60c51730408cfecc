// Stands in for the Supabase C# client's PostgREST table query (package "postgrest-csharp", not
// served by any registry): filters, order and limit built up on one table, then sent to
// /rest/v1/<table> as a select, insert or update.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Exceptions;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;

namespace Supabase.Postgrest;

public sealed class Table<T> where T : BaseModel, new()
{
    private static readonly JsonSerializer Serializer = JsonSerializer.Create(
        new JsonSerializerSettings { ContractResolver = new PostgrestContractResolver() });

    private readonly SupabaseConnection _connection;
    private readonly string _tableName;
    private readonly List<string> _filters = new();
    private readonly List<string> _orders = new();
    private int? _limit;

    internal Table(SupabaseConnection connection)
    {
        _connection = connection;
        _tableName = typeof(T).GetCustomAttribute<TableAttribute>()?.Name ?? typeof(T).Name;
    }

    /// <summary>
    /// Keeps only rows whose column compares to criterion, sent as column=op.value, e.g.
    /// tenant_id=eq.&lt;id&gt;, deleted_at=is.null, id=in.(a,b).
    /// </summary>
    public Table<T> Filter(string columnName, Operator op, object criterion)
    {
        _filters.Add(columnName + "=" + OperatorWord(op) + "." + FormatCriterion(criterion));
        return this;
    }

    /// <summary>Sorts by the column; a second call sorts within the first.</summary>
    public Table<T> Order(string columnName, Ordering ordering)
    {
        _orders.Add(columnName + (ordering == Ordering.Descending ? ".desc" : ".asc"));
        return this;
    }

    /// <summary>Returns at most count rows.</summary>
    public Table<T> Limit(int count)
    {
        _limit = count;
        return this;
    }

    /// <summary>Selects the matching rows: GET /rest/v1/table?select=*&amp;filters&amp;order&amp;limit.</summary>
    public async Task<ModeledResponse<T>> Get()
    {
        var query = new List<string> { "select=*" };
        query.AddRange(_filters);
        if (_orders.Count > 0)
        {
            query.Add("order=" + string.Join(",", _orders));
        }
        if (_limit.HasValue)
        {
            query.Add("limit=" + _limit.Value.ToString(CultureInfo.InvariantCulture));
        }
        var reply = await _connection.SendAsync(HttpMethod.Get, Path(query), null).ConfigureAwait(false);
        return Read(reply);
    }

    /// <summary>The first matching row, or null when none matches.</summary>
    public async Task<T?> Single()
    {
        _limit = 1;
        return (await Get().ConfigureAwait(false)).Models.FirstOrDefault();
    }

    /// <summary>
    /// Inserts the model as a new row (POST /rest/v1/table) and returns the row the server stored.
    /// A primary key marked shouldInsert false is left out, so the database assigns it.
    /// </summary>
    public async Task<ModeledResponse<T>> Insert(T model)
    {
        JObject row = ToRow(model, leaveOutKey: key => !key.ShouldInsert);
        var reply = await _connection.SendAsync(HttpMethod.Post, Path(new List<string>()), Json(row),
            headers: ReturnRepresentation()).ConfigureAwait(false);
        return Read(reply);
    }

    /// <summary>
    /// Writes the model's columns over the rows the filters match (PATCH /rest/v1/table?filters),
    /// or over the model's own row, found by its primary key, when no filter was set. The key
    /// itself is not sent. Returns the rows as the server stored them.
    /// </summary>
    public async Task<ModeledResponse<T>> Update(T model)
    {
        var query = new List<string>(_filters);
        if (query.Count == 0)
        {
            foreach (var (key, property) in PrimaryKeys())
            {
                query.Add(key.ColumnName + "=eq." + FormatCriterion(property.GetValue(model)!));
            }
        }
        JObject row = ToRow(model, leaveOutKey: _ => true);
        var reply = await _connection.SendAsync(HttpMethod.Patch, Path(query), Json(row),
            headers: ReturnRepresentation()).ConfigureAwait(false);
        return Read(reply);
    }

    private string Path(List<string> query) =>
        "/rest/v1/" + _tableName + (query.Count > 0 ? "?" + string.Join("&", query) : "");

    private static IEnumerable<KeyValuePair<string, string>> ReturnRepresentation() =>
        new[] { new KeyValuePair<string, string>("Prefer", "return=representation") };

    private static HttpContent Json(JToken body) =>
        new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

    private static IEnumerable<(PrimaryKeyAttribute Key, PropertyInfo Property)> PrimaryKeys() =>
        typeof(T).GetProperties()
            .Select(p => (Key: p.GetCustomAttribute<PrimaryKeyAttribute>()!, Property: p))
            .Where(k => k.Key != null);

    private static JObject ToRow(T model, Func<PrimaryKeyAttribute, bool> leaveOutKey)
    {
        JObject row = JObject.FromObject(model, Serializer);
        foreach (var (key, _) in PrimaryKeys())
        {
            if (leaveOutKey(key))
            {
                row.Remove(key.ColumnName);
            }
        }
        return row;
    }

    /// <summary>Reads the reply's JSON rows into models; a refused request throws.</summary>
    private static ModeledResponse<T> Read((int Status, string Body, byte[] Bytes) reply)
    {
        if (reply.Status < 200 || reply.Status > 299)
        {
            throw new PostgrestException(reply.Status, reply.Body);
        }
        if (string.IsNullOrWhiteSpace(reply.Body))
        {
            return new ModeledResponse<T>(new List<T>());
        }
        JToken token = SupabaseConnection.ParseJson(reply.Body);
        List<T> models = token.Type == JTokenType.Array
            ? token.ToObject<List<T>>(Serializer) ?? new List<T>()
            : new List<T> { token.ToObject<T>(Serializer)! };
        return new ModeledResponse<T>(models);
    }

    private static string OperatorWord(Operator op) => op switch
    {
        Operator.Equals => "eq",
        Operator.NotEqual => "neq",
        Operator.LessThan => "lt",
        Operator.LessThanOrEqual => "lte",
        Operator.GreaterThanOrEqual => "gte",
        Operator.Is => "is",
        Operator.In => "in",
        _ => throw new ArgumentOutOfRangeException(nameof(op)),
    };

    /// <summary>
    /// The value as PostgREST reads it, escaped for the URL. A list becomes (a,b,c), each item in
    /// double quotes when it holds a comma, parenthesis, quote or space.
    /// </summary>
    private static string FormatCriterion(object criterion)
    {
        if (criterion is not string && criterion is IEnumerable items)
        {
            var parts = items.Cast<object>().Select(item =>
            {
                string text = FormatValue(item);
                if (text.IndexOfAny(new[] { ',', '(', ')', '"', ' ' }) >= 0)
                {
                    text = "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                }
                return Uri.EscapeDataString(text);
            });
            return "(" + string.Join(",", parts) + ")";
        }
        return Uri.EscapeDataString(FormatValue(criterion));
    }

    private static string FormatValue(object? value) => value switch
    {
        null => "null",
        bool flag => flag ? "true" : "false",
        DateTime date => date.ToString("o", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };
}
