using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;
using ZENSANIA.DataTransfer.DTO.DynamicQuery;

namespace ZENSANIA.BasicHelpers
{
    /// <summary>
    /// Builds predicates over a possibly dotted property path of T. Member names are resolved
    /// case-insensitively, intermediate references are guarded against null, and only operators that
    /// a query provider can translate are used.
    /// </summary>
    public static class DynamicOperations
    {
        private static readonly System.Reflection.MethodInfo ToLowerMethod = typeof(string).GetMethod(nameof(string.ToLower), Type.EmptyTypes)!;

        public static Expression<Func<T, bool>> StringContains<T>(string field, string key, bool ignoreCase) =>
            StringPredicate<T>(field, key, ignoreCase, (member, value) => Expression.Call(member, nameof(string.Contains), null, value));

        /// <summary>The whole value equals the given text.</summary>
        public static Expression<Func<T, bool>> StringMatches<T>(string field, string value, bool ignoreCase) =>
            StringPredicate<T>(field, value, ignoreCase, Expression.Equal);

        public static Expression<Func<T, bool>> StringStartsWith<T>(string field, string value, bool ignoreCase) =>
            StringPredicate<T>(field, value, ignoreCase, (member, text) => Expression.Call(member, nameof(string.StartsWith), null, text));

        /// <summary>
        /// Compares the property with the value converted to its type. Equals and Matches test
        /// equality; any other operator, or a value that does not fit the property, gives null, which
        /// means no condition.
        /// </summary>
        public static Expression<Func<T, bool>>? Matches<T>(string field, object? value, QueryWhere.PredicateOperator predicateOperator)
        {
            if (predicateOperator is not (QueryWhere.PredicateOperator.Equals or QueryWhere.PredicateOperator.Matches))
            {
                return null;
            }

            var parameter = Expression.Parameter(typeof(T), "x");
            var member = BuildMember(parameter, field, out var guard);
            object? converted;
            try
            {
                converted = ConvertValue(value, member.Type);
            }
            catch (Exception exception) when (exception is FormatException or InvalidCastException or ArgumentException or OverflowException)
            {
                return null;
            }
            if (converted == null && member.Type.IsValueType && Nullable.GetUnderlyingType(member.Type) == null)
            {
                return null;
            }

            return Lambda<T>(parameter, guard, Expression.Equal(member, Expression.Constant(converted, member.Type)));
        }

        /// <summary>
        /// The Guid property equals the value, which may be a Guid or its text; text that is no Guid
        /// gives null, which means no condition.
        /// </summary>
        public static Expression<Func<T, bool>>? Equals<T>(string field, object value)
        {
            if (value is not Guid guid && !Guid.TryParse(value.ToString(), out guid))
            {
                return null;
            }
            var parameter = Expression.Parameter(typeof(T), "x");
            var member = BuildMember(parameter, field, out var guard);
            return Lambda<T>(parameter, guard, Expression.Equal(member, Expression.Constant(guid, member.Type)));
        }

        /// <summary>
        /// Member access along a dotted path; guard collects "not null" tests of every reference
        /// along the way, or stays null when there is none.
        /// </summary>
        internal static Expression BuildMember(Expression instance, string path, out Expression? guard)
        {
            guard = null;
            var parts = path.Split('.');
            for (var i = 0; i < parts.Length; i++)
            {
                if (i > 0 && (!instance.Type.IsValueType || Nullable.GetUnderlyingType(instance.Type) != null))
                {
                    var notNull = Expression.NotEqual(instance, Expression.Constant(null, instance.Type));
                    guard = guard == null ? notNull : Expression.AndAlso(guard, notNull);
                }
                instance = Expression.Property(instance, parts[i]);
            }
            return instance;
        }

        /// <summary>Converts a raw value (text, number, JSON element) to the type, enums and nullables included.</summary>
        internal static object? ConvertValue(object? value, Type type)
        {
            if (value is JsonElement element)
            {
                value = element.ValueKind switch
                {
                    JsonValueKind.Null or JsonValueKind.Undefined => null,
                    JsonValueKind.String => element.GetString(),
                    _ => element.GetRawText()
                };
            }
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target.IsEnum)
            {
                return value is string name ? Enum.Parse(target, name, true) : Enum.ToObject(target, value);
            }
            if (target == typeof(Guid))
            {
                return Guid.Parse(value.ToString()!);
            }
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        private static Expression<Func<T, bool>> StringPredicate<T>(string field, string value, bool ignoreCase,
            Func<Expression, Expression, Expression> compare)
        {
            var parameter = Expression.Parameter(typeof(T), "x");
            var member = BuildMember(parameter, field, out var guard);
            var notNull = Expression.NotEqual(member, Expression.Constant(null, typeof(string)));
            guard = guard == null ? notNull : Expression.AndAlso(guard, notNull);
            Expression text = Expression.Constant(ignoreCase ? value.ToLower() : value);
            return Lambda<T>(parameter, guard, compare(ignoreCase ? Expression.Call(member, ToLowerMethod) : member, text));
        }

        private static Expression<Func<T, bool>> Lambda<T>(ParameterExpression parameter, Expression? guard, Expression test) =>
            Expression.Lambda<Func<T, bool>>(guard == null ? test : Expression.AndAlso(guard, test), parameter);
    }
}
