// Stands in for the Supabase C# client's model attributes (package "postgrest-csharp", not served by
// any registry): they tie a model class to its table and its properties to the table's columns.
namespace Supabase.Postgrest.Attributes;

/// <summary>The table a model's rows live in.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class TableAttribute : Attribute
{
    public TableAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

/// <summary>The column a property is read from and written to.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ColumnAttribute : Attribute
{
    public ColumnAttribute(string columnName)
    {
        ColumnName = columnName;
    }

    public string ColumnName { get; }
}

/// <summary>
/// The primary key column. With shouldInsert false the key is left out of inserts so the database
/// assigns it, and it is never sent in an update.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PrimaryKeyAttribute : Attribute
{
    public PrimaryKeyAttribute(string columnName, bool shouldInsert)
    {
        ColumnName = columnName;
        ShouldInsert = shouldInsert;
    }

    public string ColumnName { get; }

    public bool ShouldInsert { get; }
}
