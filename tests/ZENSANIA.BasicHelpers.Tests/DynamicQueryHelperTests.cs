using System.ComponentModel.DataAnnotations.Schema;
using ZENSANIA.BasicHelpers.DynamicQueryHelper;
using ZENSANIA.DataTransfer.Attributes;
using ZENSANIA.DataTransfer.DTO.DynamicQuery;
using static ZENSANIA.DataTransfer.DTO.DynamicQuery.QueryWhere;

namespace ZENSANIA.BasicHelpers.Tests;

public enum Kind { Desktop, Web }

public class Person
{
    public string? First { get; set; }
    public string? Last { get; set; }

    [ComputedProperty(nameof(First), nameof(Last))]
    public string? FullName => First + " " + Last;
}

public class Item
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public Guid Key { get; set; }
    public DateTime Created { get; set; }
    public bool Active { get; set; }
    public Kind Kind { get; set; }
    public int? Rank { get; set; }
    public Person Owner { get; set; } = new();

    [NotMapped]
    [ComputedProperty(nameof(Name), nameof(Label))]
    public string? Title => Name + Label;

    public string? Label { get; set; }

    [NotMapped]
    public string? Note { get; set; }
}

public class DynamicQueryHelperTests
{
    private static readonly Guid KeyB = Guid.NewGuid();

    private static IQueryable<Item> Items() => new List<Item>
    {
        new() { Id = 1, Name = "Alpha", Label = "x", Note = "n", Key = Guid.NewGuid(), Created = new DateTime(2024, 1, 1), Active = true, Kind = Kind.Desktop, Rank = 3, Owner = new() { First = "Zoe", Last = "Best" } },
        new() { Id = 2, Name = "beta", Label = "alp", Key = KeyB, Created = new DateTime(2024, 2, 1), Active = false, Kind = Kind.Web, Rank = null, Owner = new() { First = "Adam", Last = "Cole" } },
        new() { Id = 3, Name = "Gamma", Label = "y", Key = Guid.NewGuid(), Created = new DateTime(2024, 3, 1), Active = true, Kind = Kind.Web, Rank = 1, Owner = new() { First = "Adam", Last = "Able" } },
        new() { Id = 4, Name = null, Label = "z", Key = Guid.NewGuid(), Created = new DateTime(2024, 4, 1), Active = false, Kind = Kind.Desktop, Rank = 2, Owner = new() { First = "Mia", Last = "Dunn" } },
    }.AsQueryable();

    private static int[] Ids(QuerySettings settings) => Items().ApplyQuerySettings(settings, out _).Select(x => x.Id).ToArray();

    private static QueryWhere Where(string field, object? value, PredicateOperator op = PredicateOperator.Equals, PredicateCondition condition = PredicateCondition.And) =>
        new() { Field = field, Value = new QueryValue { Value = value }, Operator = op, Condition = condition };

    [Fact]
    public void Filter_AndsEveryWhereEntry()
    {
        var settings = new QuerySettings { Where = [Where(nameof(Item.Kind), "Web"), Where(nameof(Item.Active), "true")] };

        Assert.Equal([3], Ids(settings));
    }

    [Theory]
    [InlineData(nameof(Item.Name), "AM", PredicateOperator.Contains, new[] { 3 })]
    [InlineData(nameof(Item.Name), "BETA", PredicateOperator.Matches, new[] { 2 })]
    [InlineData(nameof(Item.Name), "beta", PredicateOperator.Equals, new[] { 2 })]
    [InlineData(nameof(Item.Name), "g", PredicateOperator.StartsWith, new[] { 3 })]
    [InlineData("Owner.Last", "able", PredicateOperator.Matches, new[] { 3 })]
    [InlineData(nameof(Item.Rank), "1", PredicateOperator.Equals, new[] { 3 })]
    [InlineData(nameof(Item.Rank), null, PredicateOperator.Equals, new[] { 2 })]
    [InlineData(nameof(Item.Kind), 1, PredicateOperator.Matches, new[] { 2, 3 })]
    public void Filter_OperatorsPerPropertyType(string field, object? value, PredicateOperator op, int[] expected)
    {
        Assert.Equal(expected, Ids(new QuerySettings { Where = [Where(field, value, op)] }));
    }

    [Fact]
    public void Filter_GuidComparesTextSkipsMalformedTextAndTreatsNullAsEmpty()
    {
        Assert.Equal([2], Ids(new QuerySettings { Where = [Where(nameof(Item.Key), KeyB.ToString())] }));
        Assert.Equal([1, 2, 3, 4], Ids(new QuerySettings { Where = [Where(nameof(Item.Key), "not a guid")] }));
        Assert.Empty(Ids(new QuerySettings { Where = [Where(nameof(Item.Key), null)] }));
    }

    [Fact]
    public void Filter_ComplexNodeCombinesChildrenWithItsCondition()
    {
        var orNode = new QueryWhere
        {
            Condition = PredicateCondition.Or,
            Predicate = [Where(nameof(Item.Name), "alpha", PredicateOperator.Matches, PredicateCondition.Or), Where(nameof(Item.Id), 4, PredicateOperator.Equals, PredicateCondition.Or)]
        };
        var andNode = new QueryWhere
        {
            Condition = PredicateCondition.And,
            Predicate = [Where(nameof(Item.Kind), "Web"), Where(nameof(Item.Active), false)]
        };

        Assert.Equal([1, 4], Ids(new QuerySettings { Where = [orNode] }));
        Assert.Equal([2], Ids(new QuerySettings { Where = [andNode] }));
    }

    [Fact]
    public void Filter_ComputedPropertyOrsItsSources()
    {
        var where = Where(nameof(Item.Title), "alp", PredicateOperator.Contains);
        var underOwner = Where("Owner.FullName", "able", PredicateOperator.Contains);

        Assert.Equal([1, 2], Ids(new QuerySettings { Where = [where] }));
        Assert.Equal([3], Ids(new QuerySettings { Where = [underOwner] }));
    }

    [Fact]
    public void Filter_SkipsUnknownNotMappedAndUnsupportedConditions()
    {
        Assert.Equal([1, 2, 3, 4], Ids(new QuerySettings { Where = [Where("Missing", "x")] }));
        Assert.Equal([1, 2, 3, 4], Ids(new QuerySettings { Where = [Where(nameof(Item.Note), "n")] }));
        Assert.Equal([1, 2, 3, 4], Ids(new QuerySettings { Where = [Where(nameof(Item.Active), true, PredicateOperator.Contains)] }));
        Assert.Equal([1, 2, 3, 4], Ids(new QuerySettings { Where = [Where(nameof(Item.Rank), "not a number")] }));
    }

    [Fact]
    public void Search_OrsFieldsCaseInsensitivelyAndFallsBackOnFieldCase()
    {
        var search = new QuerySearch { Fields = ["name", "Owner.First"], Key = "ADA", IgnoreCase = true };

        Assert.Equal([2, 3], Ids(new QuerySettings { Search = [search] }));
    }

    [Fact]
    public void Search_WithOnlySkippedFieldsYieldsNothing()
    {
        var search = new QuerySearch { Fields = [nameof(Item.Id), nameof(Item.Title), "Owner.first"], Key = "1", IgnoreCase = true };

        Assert.Empty(Ids(new QuerySettings { Search = [search] }));
    }

    [Fact]
    public void Sort_BySeveralKeysAndDottedPaths()
    {
        var sorts = new[]
        {
            new QuerySort { PropertyName = "Owner.First", Direction = QuerySortDirection.Ascending },
            new QuerySort { PropertyName = nameof(Item.Id), Direction = QuerySortDirection.Descending }
        };

        Assert.Equal([3, 2, 4, 1], Ids(new QuerySettings { Sorts = sorts }));
    }

    [Fact]
    public void Sort_ComputedPropertySortsByEachSource()
    {
        var sorts = new[] { new QuerySort { PropertyName = nameof(Item.Title), Direction = QuerySortDirection.Descending } };
        // Owner.First is "Adam" in rows 2 and 3, so Owner.Last decides their order.
        var underOwner = new[] { new QuerySort { PropertyName = "Owner.FullName" } };

        Assert.Equal([3, 2, 1, 4], Ids(new QuerySettings { Sorts = sorts }));
        Assert.Equal([3, 2, 4, 1], Ids(new QuerySettings { Sorts = underOwner }));
    }

    [Fact]
    public void Distinct_KeepsFirstRowPerValueAfterSorting()
    {
        var settings = new QuerySettings
        {
            Sorts = [new QuerySort { PropertyName = nameof(Item.Id), Direction = QuerySortDirection.Descending }],
            DistinctBy = "Owner.First"
        };

        Assert.Equal([4, 3, 1], Ids(settings));
    }

    [Fact]
    public void Paging_CountsTotalBeforeSkipTakeAndFindsSelectedPage()
    {
        var settings = new QuerySettings
        {
            Sorts = [new QuerySort { PropertyName = nameof(Item.Id) }],
            QueryIndex = new QueryIndex { Field = nameof(Item.Id), Value = new QueryValue { Value = "3" } },
            Skip = 2,
            Take = 2
        };

        var ids = Items().ApplyQuerySettings(settings, out var info).Select(x => x.Id).ToArray();

        Assert.Equal([3, 4], ids);
        Assert.Equal(4, info.RecordsTotal);
        Assert.Equal(2, info.SelectedItemAtIndex);
        Assert.Equal(2, info.SelectedItemAtPage);
    }

    [Fact]
    public void Paging_FailedLookupLeavesIndexAndPageNull()
    {
        var settings = new QuerySettings { QueryIndex = new QueryIndex { Field = nameof(Item.Id), Value = new QueryValue { Value = "x" } }, Take = 2 };

        Items().ApplyQuerySettings(settings, out var info);

        Assert.Null(info.SelectedItemAtIndex);
        Assert.Null(info.SelectedItemAtPage);
    }

    [Fact]
    public void NullSettings_ReturnInputUnchangedAndLeaveTotalUnset()
    {
        var items = Items();

        var result = items.ApplyQuerySettings(null!, out var info);

        Assert.Same(items, result);
        Assert.Null(info.RecordsTotal);
    }

    [Fact]
    public void CustomFields_AreHandedToTheHooksWithoutPrefix()
    {
        var seen = new List<string>();
        var hooks = new DynamicQueryHelper.DynamicQueryHelper.CustomQueryEvents<Item>
        {
            Where = (q, w) => { seen.Add("where:" + w.Field); return q.Where(x => x.Id > 1); },
            Search = (q, s, f) => { seen.Add("search:" + f); return q.Where(x => x.Id < 4); },
            Sort = (q, s, first) => { seen.Add($"sort:{s.PropertyName}:{first}"); return q.OrderByDescending(x => x.Id); }
        };
        var settings = new QuerySettings
        {
            Where = [Where("CP_Region", "x")],
            Search = [new QuerySearch { Fields = ["CP_Tag", nameof(Item.Name)], Key = "a", IgnoreCase = true }],
            Sorts = [new QuerySort { PropertyName = "CP_Score" }, new QuerySort { PropertyName = nameof(Item.Name) }]
        };

        var ids = Items().ApplyQuerySettings(settings, out _, hooks).Select(x => x.Id).ToArray();

        Assert.Equal(["where:Region", "search:Tag", "sort:Score:True"], seen);
        Assert.Equal([3, 2], ids);
        var customSearchOnly = new QuerySettings { Search = [new QuerySearch { Fields = ["CP_Tag"], Key = "a" }] };
        Assert.Equal([1, 2, 3], Items().ApplyQuerySettings(customSearchOnly, out _, hooks).Select(x => x.Id));
    }

    [Fact]
    public void CustomFields_WithoutHooksAreDropped()
    {
        var settings = new QuerySettings
        {
            Where = [Where("CP_Region", "x")],
            Sorts = [new QuerySort { PropertyName = "CP_Score" }, new QuerySort { PropertyName = nameof(Item.Id), Direction = QuerySortDirection.Descending }]
        };

        Assert.Equal([4, 3, 2, 1], Ids(settings));
    }
}
