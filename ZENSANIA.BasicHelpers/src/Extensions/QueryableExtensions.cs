/*
 * Builds Queryable operator calls as expression trees from a property path given as text, and
 * hands them to the source's own provider so the result stays a deferred, composable query.
 * KeySelector turns a possibly dotted path into a lambda such as x => x.Owner.Name using
 * DynamicOperations.BuildMember, and sorting, distinct and index lookup all share it. ThenSort
 * looks at the query's outermost call to decide whether an ordering already exists.
 * FindIndexByProperty is the only method that runs the query: it enumerates the projected keys in
 * their current order.
 */
using System.Linq.Expressions;

namespace ZENSANIA.BasicHelpers.Extensions
{
    /// <summary>Sorting, distinct and index lookup by property name, built as expression trees.</summary>
    public static class QueryableExtensions
    {
        /// <summary>
        /// Only the outermost call of the query's expression is checked against these names.
        /// </summary>
        private static readonly string[] OrderingMethods = [nameof(Queryable.OrderBy), nameof(Queryable.OrderByDescending), nameof(Queryable.ThenBy), nameof(Queryable.ThenByDescending)];

        /// <summary>Starts an ordering by a possibly dotted property path.</summary>
        public static IQueryable<T> Sort<T>(this IQueryable<T> queryable, string path, bool descending) =>
            Order(queryable, path, descending ? nameof(Queryable.OrderByDescending) : nameof(Queryable.OrderBy));

        /// <summary>Extends the ordering; on a query that is not ordered yet it starts one.</summary>
        public static IQueryable<T> ThenSort<T>(this IQueryable<T> queryable, string path, bool descending)
        {
            // For example, q.Sort("Name", false).ThenSort("Id", true) ends in an OrderBy call, so
            // it is ordered and gets ThenByDescending.
            var isOrdered = queryable.Expression is MethodCallExpression call &&
                            call.Method.DeclaringType == typeof(Queryable) && OrderingMethods.Contains(call.Method.Name);
            if (!isOrdered)
            {
                // ThenBy and ThenByDescending take an ordered source, so an unordered query starts
                // a new ordering instead.
                return queryable.Sort(path, descending);
            }
            return Order(queryable, path, descending ? nameof(Queryable.ThenByDescending) : nameof(Queryable.ThenBy));
        }

        /// <summary>One row per distinct value of the property, the first in the current order.</summary>
        public static IQueryable<T> DistinctBy<T>(this IQueryable<T> queryable, string key)
        {
            var keySelector = KeySelector<T>(key);
            // GroupBy's type arguments are the row type and the key type, which is taken from the
            // selector's return type.
            var grouped = Expression.Call(typeof(Queryable), nameof(Queryable.GroupBy), [typeof(T), keySelector.ReturnType],
                queryable.Expression, Expression.Quote(keySelector));
            // Each group is an IGrouping of key and row, so the Select lambda's parameter must
            // have exactly this type.
            var group = Expression.Parameter(typeof(IGrouping<,>).MakeGenericType(keySelector.ReturnType, typeof(T)), "g");
            // Enumerable.First is used because a group is an IEnumerable, not an IQueryable; the
            // provider has to translate g => g.First().
            var first = Expression.Lambda(Expression.Call(typeof(Enumerable), nameof(Enumerable.First), [typeof(T)], group), group);
            var selected = Expression.Call(typeof(Queryable), nameof(Queryable.Select), [group.Type, typeof(T)],
                grouped, Expression.Quote(first));
            return queryable.Provider.CreateQuery<T>(selected);
        }

        /// <summary>The 0-based position, in the current order, of the first row whose field equals the value; -1 when there is none.</summary>
        public static int FindIndexByProperty<T>(this IQueryable<T> queryable, string field, object? value)
        {
            var keySelector = KeySelector<T>(field);
            // Converts the value to the key's type so that the comparison below compares like with
            // like; for example "42" for an int field becomes 42, while the string would never
            // equal a boxed int. A failed conversion throws here.
            var wanted = DynamicOperations.ConvertValue(value, keySelector.ReturnType);
            // Projecting every key to object lets one loop serve any key type.
            var values = queryable.Provider.CreateQuery<object>(Expression.Call(typeof(Queryable), nameof(Queryable.Select),
                [typeof(T), typeof(object)], queryable.Expression,
                Expression.Quote(Expression.Lambda(Expression.Convert(keySelector.Body, typeof(object)), keySelector.Parameters))));
            var index = 0;
            foreach (var item in values)
            {
                // The static object.Equals treats two nulls as equal, so a null value finds the
                // first row with a null key.
                if (Equals(item, wanted))
                {
                    return index;
                }
                index++;
            }
            // Also returned for an empty query.
            return -1;
        }

        private static IQueryable<T> Order<T>(IQueryable<T> queryable, string path, string method)
        {
            var keySelector = KeySelector<T>(path);
            return queryable.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method, [typeof(T), keySelector.ReturnType],
                queryable.Expression, Expression.Quote(keySelector)));
        }

        /// <summary>
        /// The null guard that BuildMember produces is dropped, so the selector is a plain member
        /// chain.
        /// </summary>
        private static LambdaExpression KeySelector<T>(string path)
        {
            var parameter = Expression.Parameter(typeof(T), "x");
            return Expression.Lambda(DynamicOperations.BuildMember(parameter, path, out _), parameter);
        }
    }
}
