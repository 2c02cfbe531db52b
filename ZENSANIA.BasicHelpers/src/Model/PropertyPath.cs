using System.Reflection;
using ZENSANIA.BasicHelpers.Extensions;

namespace ZENSANIA.BasicHelpers.Model
{
    /// <summary>A dotted property path such as "Owner.FullName".</summary>
    public class PropertyPath
    {
        public PropertyPath(string propertyPath)
        {
            CompletePath = propertyPath;
            var lastDot = propertyPath.LastIndexOf('.');
            Path = lastDot < 0 ? string.Empty : propertyPath[..lastDot];
        }

        /// <summary>The parent part, without the last property ("Owner"); empty for a top-level name.</summary>
        public string Path { get; }

        /// <summary>The whole path.</summary>
        public string CompletePath { get; }

        /// <summary>The last property of the path on T, or null when the path does not resolve.</summary>
        public PropertyInfo? GetPropertyInfo<T>() => typeof(T).GetNestedProperty(CompletePath);
    }
}
