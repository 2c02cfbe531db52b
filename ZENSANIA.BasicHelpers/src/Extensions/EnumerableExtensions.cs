namespace ZENSANIA.BasicHelpers.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>True when the sequence is not null and holds at least one item.</summary>
        public static bool HasItems<T>(this IEnumerable<T>? source) => source != null && source.Any();
    }
}
