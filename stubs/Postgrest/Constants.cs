// Stands in for the Supabase C# client's query constants (package "postgrest-csharp", not served by
// any registry): the filter operators and sort directions of a PostgREST query.
namespace Supabase.Postgrest.Constants;

/// <summary>A filter's comparison; each is sent as PostgREST's operator word, e.g. eq.</summary>
public enum Operator
{
    Equals,
    NotEqual,
    LessThan,
    LessThanOrEqual,
    GreaterThanOrEqual,
    Is,
    In,
}

/// <summary>A sort direction, sent as asc or desc.</summary>
public enum Ordering
{
    Ascending,
    Descending,
}
