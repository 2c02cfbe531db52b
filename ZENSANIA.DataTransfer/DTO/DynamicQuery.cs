/*
 * Data objects with which a client describes a query and receives information about the result. A
 * QueryWhere is either a leaf, with a Field, an Operator and a Value, or a group whose Predicate
 * children are joined by its Condition, so filters can nest to any depth. QuerySettings gathers
 * filters, search, sorting, distinct, an index lookup and paging, and QueryInfo carries totals and
 * a position back.
 */
namespace ZENSANIA.DataTransfer.DTO.DynamicQuery;

/// <summary>A client's description of filter, search, sort, distinct, index lookup and paging.</summary>
public class QuerySettings
{
    public List<QueryWhere>? Where { get; set; }

    public IEnumerable<QuerySearch>? Search { get; set; }

    public IEnumerable<QuerySort>? Sorts { get; set; }

    public string? DistinctBy { get; set; }

    public QueryIndex? QueryIndex { get; set; }

    /// <summary>
    /// Null means the setting is not given, unlike zero.
    /// </summary>
    public int? Skip { get; set; }

    public int? Take { get; set; }
}

/// <summary>Asks where the record whose Field equals Value stands in the result.</summary>
public class QueryIndex
{
    public string? Field { get; set; }

    public QueryValue? Value { get; set; }
}

public class QueryValue
{
    public object? Value { get; set; }

    public object? GetValue() => Value;
}

public class QuerySearch
{
    public IEnumerable<string>? Fields { get; set; }

    public string Key { get; set; } = "";

    public bool IgnoreCase { get; set; }
}

public class QuerySort
{
    public string PropertyName { get; set; } = "";

    /// <summary>
    /// Defaults to Ascending, the enum's first member.
    /// </summary>
    public QuerySortDirection Direction { get; set; }
}

public enum QuerySortDirection
{
    Ascending,
    Descending
}

public class QueryWhere
{
    public enum PredicateCondition
    {
        And,
        Or
    }

    public enum PredicateOperator
    {
        Contains,
        Matches,
        Equals,
        StartsWith
    }

    public string? Field { get; set; }

    /// <summary>
    /// Defaults to And, the enum's first member.
    /// </summary>
    public PredicateCondition Condition { get; set; }

    public PredicateOperator Operator { get; set; }

    public bool IgnoreCase { get; set; }

    public QueryValue? Value { get; set; }

    /// <summary>
    /// A non-null list, even an empty one, makes this node a group.
    /// </summary>
    public List<QueryWhere>? Predicate { get; set; }

    /// <summary>A group node whose children are combined with its Condition.</summary>
    public bool IsComplex => Predicate != null;
}

public class QueryInfo
{
    public int? RecordsTotal { get; set; }

    public int? SelectedItemAtIndex { get; set; }

    public int? SelectedItemAtPage { get; set; }
}
