/*
 * Narrows, orders and pages an IQueryable from a QuerySettings object, and reports totals and the
 * position of a chosen item in QueryInfo. ApplyQuerySettings is the public entry point. It runs
 * the private steps in a fixed order: where filters, text search, sorting, optional distinct, item
 * index, then Skip/Take. Fields whose name starts with "CP_" are not resolved against T. Each one
 * goes to the matching CustomQueryEvents hook with the prefix removed, or is ignored if no hook is
 * set. Properties marked with ComputedPropertyAttribute are expanded into their source properties
 * for filtering and sorting.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using ZENSANIA.BasicHelpers.Extensions;
using ZENSANIA.BasicHelpers.Model;
using ZENSANIA.DataTransfer.Attributes;
using ZENSANIA.DataTransfer.DTO.DynamicQuery;

namespace ZENSANIA.BasicHelpers.DynamicQueryHelper
{
    public static class DynamicQueryHelper
    {
        /// <summary>
        /// Attributes are matched by comparing each attribute type's full-name string with this
        /// value. A property carrying it is skipped by search and by where filtering.
        /// </summary>
        private const string NotMappedAttributeTypeName = "System.ComponentModel.DataAnnotations.Schema.NotMappedAttribute";

        /// <summary>
        /// Each hook receives the current queryable and the settings entry, and its result replaces
        /// the queryable. Search also gets the field name without "CP_". Sort gets true only for
        /// the first sort entry, so the hook can tell whether it sets the primary order.
        /// </summary>
        public class CustomQueryEvents<T>
        {
            public Func<IQueryable<T>, QuerySearch, string, IQueryable<T>> Search { get; set; }
            public Func<IQueryable<T>, QuerySort, bool, IQueryable<T>>      Sort   { get; set; }
            public Func<IQueryable<T>, QueryWhere, IQueryable<T>>           Where  { get; set; }
        }

        /// <summary>
        /// Filtering and searching run before sorting, so sorting works on the reduced set. The
        /// index lookup runs after distinct and before paging, so SelectedItemAtIndex is a position
        /// in the whole result rather than in the returned page.
        /// </summary>
        public static IQueryable<T> ApplyQuerySettings<T>(this IQueryable<T> queryable, QuerySettings querySettings, out QueryInfo queryInfo, CustomQueryEvents<T> customQueryEvents = null) where T : class
        {
            // queryInfo is a fresh instance on every call. Any field that a later step does not
            // set keeps its default.
            queryInfo = new QueryInfo();
            queryable = queryable.ApplyWhere(querySettings, customQueryEvents);
            queryable = queryable.ApplySearch(querySettings, customQueryEvents);
            queryable = queryable.ApplySorting(querySettings, customQueryEvents);
            if (querySettings?.DistinctBy != null)
            {
                queryable = queryable.ApplyDistinct(querySettings);
            }
            if (querySettings?.QueryIndex != null)
            {
                // The queryable is only read here, and the result is written into queryInfo. A
                // failure inside the lookup is swallowed there, so paging still proceeds.
                CalculateQueryIndex(queryable, querySettings, ref queryInfo);
            }
            queryable = queryable.ApplyPagination(querySettings, ref queryInfo);
            return queryable;
        }

        private static IQueryable<T> ApplyDistinct<T>(this IQueryable<T> queryable, QuerySettings querySettings) where T : class
        {
            queryable = queryable.DistinctBy(querySettings.DistinctBy);
            return queryable;
        }

        private static IQueryable<T> ApplyPagination<T>(this IQueryable<T> queryable, QuerySettings querySettings, ref QueryInfo queryInfo)
        {
            if (querySettings == null)
            {
                return queryable;
            }
            // Count runs before Skip/Take, so RecordsTotal is the number of matching rows across
            // all pages. Example: with 95 matches, Skip 20 and Take 10, RecordsTotal is 95 and 10
            // rows are returned.
            queryInfo.RecordsTotal = queryable.Count();
            // Skip and Take are applied independently. A missing value leaves that side unbounded.
            if (querySettings.Skip.HasValue)
            {
                queryable = queryable.Skip(querySettings.Skip.Value);
            }
            if (querySettings.Take.HasValue)
            {
                queryable = queryable.Take(querySettings.Take.Value);
            }
            return queryable;
        }

        private static IQueryable<T> ApplySearch<T>(this IQueryable<T> queryable, QuerySettings querySettings, CustomQueryEvents<T> customActions = null) where T : class
        {
            // With no search entries the queryable is returned as is. Once any entry is present,
            // the starting predicate is False and terms are ORed onto it. A search whose fields
            // are all skipped (unknown, non-string, not mapped or "CP_" without a hook) therefore
            // still filters with a predicate that is always false and yields no rows. When the
            // custom hook handled fields and no term was ORed, the hook's result stands alone.
            if (querySettings?.Search?.Any() != true)
            {
                return queryable;
            }

            // False is the identity for OR, so the first real term alone decides the result.
            var predicateOr = PredicateBuilderExtension.False<T>();
            bool hasTerms = false, hasCustomSearch = false;

            foreach (var search in querySettings.Search)
            {
                // Null entries and entries without fields contribute nothing.
                if (search?.Fields?.Any() != true)
                {
                    continue;
                }

                foreach (var field in search.Fields)
                {
                    if (field.StartsWith("CP_"))
                    {
                        if (customActions?.Search != null)
                        {
                            // Replace removes every "CP_" occurrence, not only the leading one.
                            // Hook results chain, and the OR predicate built below is applied on
                            // top of them.
                            queryable = customActions.Search(queryable, search, field.Replace("CP_", string.Empty));
                            hasCustomSearch = true;
                        }
                        continue;
                    }
                    // GetNestedProperty handles dotted paths such as "Customer.Name". If that
                    // finds nothing, a dot-free field falls back to a case-insensitive match among
                    // T's top-level properties.
                    var queryableProperty = typeof(T).GetNestedProperty(field);
                    if (queryableProperty == null && !field.Contains('.'))
                    {
                        queryableProperty = typeof(T).GetProperties()
                            .FirstOrDefault(p => string.Equals(p.Name, field, StringComparison.OrdinalIgnoreCase));
                    }
                    // Only string properties can be searched with Contains. Other types are
                    // dropped silently.
                    if (queryableProperty == null || queryableProperty.PropertyType != typeof(string))
                    {
                        continue;
                    }

                    if (queryableProperty != null && queryableProperty.CustomAttributes.Any(x => x.AttributeType.ToString() == NotMappedAttributeTypeName))
                    {
                        continue;
                    }

                    // The field text is passed exactly as the caller wrote it, not the resolved
                    // property's name, with the entry's key and its IgnoreCase flag.
                    predicateOr = predicateOr.Or(DynamicOperations.StringContains<T>(field, search.Key, search.IgnoreCase));
                    hasTerms = true;
                }
            }

            if (hasTerms || !hasCustomSearch)
            {
                queryable = queryable.Where(predicateOr);
            }
            return queryable;
        }

        private static IQueryable<T> ApplySorting<T>(this IQueryable<T> queryable, QuerySettings querySettings, CustomQueryEvents<T> customActions = null)
            where T : class
        {
            // ToList snapshots the sort entries so they can be indexed. Position 0 decides which
            // call starts the ordering.
            var sortOrders = querySettings?.Sorts?.ToList();

            if (!sortOrders.HasItems())
            {
                return queryable;
            }

            for (var i = 0; i < sortOrders.Count; i++)
            {
                var sortOrder = sortOrders[i];

                if (sortOrder.PropertyName.StartsWith("CP_"))
                {
                    // The stripped name is written back onto sortOrder before the hook sees it.
                    // Without a Sort hook the entry has no effect.
                    sortOrder.PropertyName = sortOrder.PropertyName.Replace("CP_", string.Empty);

                    if (customActions?.Sort != null)
                    {
                        queryable = customActions.Sort(queryable, sortOrder, i == 0);
                    }
                    continue;
                }
                // PropertyPath supplies two values. Path serves as the parent prefix for source
                // properties, and CompletePath is used for a direct sort.
                var propertyPath = new PropertyPath(sortOrder.PropertyName);
                var property = propertyPath.GetPropertyInfo<T>();
                // This is null when the property is not found or carries no
                // ComputedPropertyAttribute. The entry then takes the plain-sort branch.
                var computedProperties = property?.GetAttributeValue((ComputedPropertyAttribute x) =>
                    x.SourceProperties);
                if (computedProperties.HasItems())
                {
                    for (var j = 0; j < computedProperties.Count; j++)
                    {
                        // Example: sorting "Customer.FullName" whose source properties are
                        // FirstName and LastName gives keys "Customer.FirstName" then
                        // "Customer.LastName". Both keys use the entry's direction.
                        var calculatedProperty = $"{(!string.IsNullOrWhiteSpace(propertyPath.Path) ? $"{propertyPath.Path}." : "")}{computedProperties[j]}";
                        // Only the very first key of the first entry starts a new order. Every
                        // later key uses ThenSort, so earlier keys stay primary.
                        if (j == 0 && i == 0)
                        {
                            queryable = queryable.Sort(calculatedProperty, sortOrder.Direction == QuerySortDirection.Descending);
                        }
                        else
                        {
                            queryable = queryable.ThenSort(calculatedProperty, sortOrder.Direction == QuerySortDirection.Descending);
                        }
                    }
                }
                else
                {
                    // The first entry sorts by CompletePath. Later entries pass
                    // sortOrder.PropertyName to ThenSort as written.
                    queryable = i == 0 ? queryable.Sort(propertyPath.CompletePath, sortOrder.Direction == QuerySortDirection.Descending) : queryable.ThenSort(sortOrder.PropertyName, sortOrder.Direction == QuerySortDirection.Descending);
                }
            }

            return queryable;
        }

        private static IQueryable<T> ApplyWhere<T>(this IQueryable<T> queryable, QuerySettings querySettings, CustomQueryEvents<T> customActions = null) where T : class
        {
            // A null querySettings makes the comparison null rather than true, so the query
            // returns unchanged.
            if (querySettings?.Where.HasItems() != true)
            {
                return queryable;
            }

            foreach (var queryWhere in querySettings.Where)
            {
                if (queryWhere.Field?.StartsWith("CP_") == true)
                {
                    // The stripped name is written back to the QueryWhere object held by
                    // querySettings. It stays stripped after this call even when no Where hook is
                    // set.
                    queryWhere.Field = queryWhere.Field.Replace("CP_", string.Empty);

                    if (customActions?.Where != null)
                    {
                        queryable = customActions.Where(queryable, queryWhere);
                    }
                    continue;
                }
                // GetProperty looks only at T's top-level properties, matching the name
                // case-sensitively. A dotted or unmatched field gives null here and goes straight
                // to CreatePredicate, which resolves nested paths.
                var property = queryWhere.Field != null ? typeof(T).GetProperty(queryWhere.Field) : null;
                var computedProperties = property?.GetAttributeValue((ComputedPropertyAttribute x) =>
                    x.SourceProperties);
                if (computedProperties.HasItems())
                {
                    // Example: FullName with sources FirstName and LastName and value "Ann"
                    // becomes a FirstName test OR a LastName test. Field is overwritten each pass,
                    // so afterwards it holds the last source name.
                    var predicateOr = PredicateBuilderExtension.False<T>();
                    foreach (var computedProperty in computedProperties)
                    {
                        queryWhere.Field = computedProperty;
                        predicateOr = predicateOr.Or(CreatePredicate<T>(queryWhere));
                    }
                    queryable = queryable.Where(predicateOr);
                }
                else
                {
                    // A null predicate means the field could not be turned into a filter. The
                    // entry is skipped instead of excluding rows.
                    var predicate = CreatePredicate<T>(queryWhere);
                    if (predicate is not null)
                    {
                        queryable = queryable.Where(predicate);
                    }
                }
            }

            return queryable;
        }

        private static void CalculateQueryIndex<T>(IQueryable<T> queryable, QuerySettings querySettings, ref QueryInfo queryInfo)
            where T : class
        {
            // Without a field nothing is looked up. SelectedItemAtIndex and SelectedItemAtPage
            // keep their defaults.
            if (querySettings.QueryIndex.Field == null)
            {
                return;
            }
            try
            {
                var index = queryable
                    .FindIndexByProperty(querySettings.QueryIndex.Field, querySettings.QueryIndex?.Value?.GetValue());
                queryInfo.SelectedItemAtIndex = index;
                if (querySettings.Take != null)
                {
                    // Pages are 1-based. Example: index 24 with Take 10 gives ceil(25 / 10) = 3,
                    // and index 0 gives page 1.
                    queryInfo.SelectedItemAtPage =
                        (int)Math.Ceiling(Convert.ToDouble(index + 1) / (double)querySettings.Take);
                }
            }
            catch (Exception)
            {
                // Any exception from the lookup clears both values, so a bad field or value does
                // not fail the whole query.
                queryInfo.SelectedItemAtIndex = null;
                queryInfo.SelectedItemAtPage = null;
            }
        }

        private static Expression<Func<T, bool>> CreatePredicate<T>(QueryWhere queryWhere) where T : class
        {
            // The seed is the identity of the chosen combinator: True for And, False for Or.
            // Folding terms onto it leaves the first term decisive.
            Expression<Func<T, bool>> predicate = queryWhere.Condition == QueryWhere.PredicateCondition.And ?
                PredicateBuilderExtension.True<T>() :
                PredicateBuilderExtension.False<T>();

            // In a complex entry, each child is built recursively with its own condition. Children
            // that yield null are dropped, and the rest are combined with this entry's condition.
            // An Or group whose children are all dropped stays False and matches nothing.
            if (queryWhere.IsComplex && queryWhere.Predicate?.Any() == true)
            {
                foreach (var subQueryWhere in queryWhere.Predicate)
                {
                    var subPredicate = CreatePredicate<T>(subQueryWhere);
                    if (subPredicate is not null)
                    {
                        switch (queryWhere.Condition)
                        {
                            case QueryWhere.PredicateCondition.And:
                                predicate = predicate.And(subPredicate);
                                break;

                            case QueryWhere.PredicateCondition.Or:
                                predicate = predicate.Or(subPredicate);
                                break;
                        }
                    }
                }

                return predicate;
            }

            // Unlike ApplyWhere, this lookup resolves dotted paths.
            var queryableProperty = typeof(T).GetNestedProperty(queryWhere.Field);

            if (queryableProperty != null)
            {
                if (queryableProperty.CustomAttributes.Any(x => x.AttributeType.ToString() == NotMappedAttributeTypeName))
                {
                    // Null tells the caller to skip this entry.
                    return null;
                }
            }

            switch (queryWhere.Condition)
            {
                case QueryWhere.PredicateCondition.And:
                    // Under And, only strings, Guids, DateTimes, ints, bools, enums and their
                    // nullable forms can be filtered. A missing property also returns null.
                    if (queryableProperty == null || !(queryableProperty.PropertyType == typeof(string) ||
                                                       queryableProperty.PropertyType == typeof(Guid) ||
                                                       queryableProperty.PropertyType == typeof(Guid?) ||
                                                       queryableProperty.PropertyType == typeof(DateTime) ||
                                                       queryableProperty.PropertyType == typeof(DateTime?) ||
                                                       queryableProperty.PropertyType == typeof(int) ||
                                                       queryableProperty.PropertyType == typeof(int?) ||
                                                       queryableProperty.PropertyType.IsEnum ||
                                                       Nullable.GetUnderlyingType(queryableProperty.PropertyType)
                                                           ?.IsEnum == true ||
                                                       queryableProperty.PropertyType == typeof(bool) ||
                                                       queryableProperty.PropertyType == typeof(bool?)))
                    {
                        return null;
                    }
                    // The computed property's own type must already pass the check above before
                    // its source properties are used.
                    if (queryableProperty.HasAttribute<ComputedPropertyAttribute>())
                    {
                        Expression<Func<T, bool>> subPredicate = PredicateBuilderExtension.False<T>();
                        // Source properties belong to the computed property's parent, as in the sort.
                        var parentPath = new PropertyPath(queryWhere.Field).Path;

                        queryableProperty.GetCustomAttribute<ComputedPropertyAttribute>()?.SourceProperties
                            ?.ForEach(x =>
                            {
                                // A copy of the entry is built for each source property, so the
                                // caller's QueryWhere is not changed here. The source tests are
                                // ORed, and the result is ANDed into the True seed.
                                subPredicate = subPredicate.Or(Matches<T>(new QueryWhere
                                {
                                    Field = string.IsNullOrWhiteSpace(parentPath) ? x : $"{parentPath}.{x}",
                                    Condition = queryWhere.Condition,
                                    Operator = queryWhere.Operator,
                                    IgnoreCase = queryWhere.IgnoreCase,
                                    Value = queryWhere.Value,
                                    Predicate = queryWhere.Predicate
                                }, queryWhere.Value?.Value));
                            });
                        predicate = predicate.And(subPredicate);
                        break;
                    }

                    var predicateAnd = Matches<T>(queryWhere, queryWhere.Value?.Value);

                    // When Matches has no case for this type and operator, the seed True is
                    // returned. The entry then keeps every row.
                    if (predicateAnd == null)
                    {
                        break;
                    }
                    predicate = predicate.And(predicateAnd);
                    break;

                case QueryWhere.PredicateCondition.Or:

                    // Under Or, only string, int and Guid properties are supported. Ints go
                    // straight to DynamicOperations.Matches with the entry's operator.
                    if (queryableProperty?.PropertyType == typeof(string))
                    {
                        predicate = predicate.Or(Matches<T>(queryWhere, queryWhere.Value?.Value));
                    }
                    else if (queryableProperty?.PropertyType == typeof(int) ||
                             queryableProperty?.PropertyType == typeof(int?))
                    {
                        predicate = predicate.Or(DynamicOperations.Matches<T>(queryWhere.Field,
                            queryWhere.Value?.Value, queryWhere.Operator));
                    }
                    else if (queryableProperty?.PropertyType == typeof(Guid) || queryableProperty?.PropertyType == typeof(Guid?))
                    {
                        predicate =
                            predicate.Or(Matches<T>(queryWhere, queryWhere.Value?.Value));
                    }
                    else
                    {
                        // Any other type, or a property that was not found, drops the entry.
                        return null;
                    }

                    break;
            }

            return predicate;
        }

        private static Expression<Func<T, bool>> Matches<T>(QueryWhere queryWhere, object value) where T : class
        {
            // Every branch below uses the same Field path that CreatePredicate resolved.
            var propertyType = typeof(T).GetNestedProperty(queryWhere.Field)?.PropertyType;

            if (propertyType == null)
            {
                return null;
            }
            if (propertyType == typeof(string) &&
                queryWhere.Operator == QueryWhere.PredicateOperator.Contains)
            {
                // Contains, Matches and StartsWith on strings always pass true for
                // case-insensitivity, and queryWhere.IgnoreCase is not read. A null value becomes
                // an empty string.
                return DynamicOperations.StringContains<T>(queryWhere.Field, value?.ToString() ?? "", true);
            }
            if (propertyType == typeof(string) &&
                queryWhere.Operator == QueryWhere.PredicateOperator.Matches)
            {
                return DynamicOperations.StringMatches<T>(queryWhere.Field, value?.ToString() ?? "", true);
            }
            if (propertyType == typeof(string) &&
                queryWhere.Operator == QueryWhere.PredicateOperator.Equals)
            {
                // Equals passes value?.ToString() with no empty-string fallback and no ignore-case
                // argument.
                return DynamicOperations.Matches<T>(queryWhere.Field, value?.ToString(),
                                                QueryWhere.PredicateOperator.Equals);
            }
            if (propertyType == typeof(string) &&
                queryWhere.Operator == QueryWhere.PredicateOperator.StartsWith)
            {
                return DynamicOperations.StringStartsWith<T>(queryWhere.Field, value?.ToString() ?? "", true);
            }

            if (propertyType == typeof(Guid) || propertyType == typeof(Guid?))
            {
                // A null value is replaced by Guid.Empty before comparing.
                return DynamicOperations.Equals<T>(queryWhere.Field, value ?? Guid.Empty);
            }

            if (propertyType == typeof(DateTime) || propertyType == typeof(DateTime?) || propertyType == typeof(int) ||
                propertyType == typeof(int?) ||
                propertyType == typeof(bool) || propertyType == typeof(bool?) || propertyType.IsEnum ||
                Nullable.GetUnderlyingType(propertyType)?.IsEnum == true)
            {
                // The entry's operator is passed through unchanged. DynamicOperations.Matches
                // decides how it applies to dates, ints, bools and enums.
                return DynamicOperations.Matches<T>(queryWhere.Field, value, queryWhere.Operator);
            }

            // Any other property type, or a string with an operator not handled above, gives null.
            return null;
        }
    }
}
