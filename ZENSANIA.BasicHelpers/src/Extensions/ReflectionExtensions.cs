using System.Reflection;

namespace ZENSANIA.BasicHelpers.Extensions
{
    public static class ReflectionExtensions
    {
        /// <summary>
        /// Resolves a dotted path such as "Owner.Name" through the property types, matching names
        /// exactly. Returns null when the path is empty or any part is missing.
        /// </summary>
        public static PropertyInfo? GetNestedProperty(this Type type, string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            PropertyInfo? property = null;
            foreach (var name in path.Split('.'))
            {
                property = type.GetProperty(name);
                if (property == null)
                {
                    return null;
                }
                type = property.PropertyType;
            }
            return property;
        }

        /// <summary>The selected value of the member's attribute, or default when it has none.</summary>
        public static TValue? GetAttributeValue<TAttribute, TValue>(this MemberInfo member, Func<TAttribute, TValue> selector)
            where TAttribute : Attribute
        {
            var attribute = member.GetCustomAttribute<TAttribute>();
            return attribute == null ? default : selector(attribute);
        }

        public static bool HasAttribute<TAttribute>(this MemberInfo member) where TAttribute : Attribute =>
            member.GetCustomAttribute<TAttribute>() != null;
    }
}
