using System.Linq.Expressions;

namespace ZENSANIA.BasicHelpers.Extensions
{
    /// <summary>
    /// Combines predicates into one expression over a single parameter, so the result can still be
    /// translated by a query provider.
    /// </summary>
    public static class PredicateBuilderExtension
    {
        public static Expression<Func<T, bool>> True<T>() => x => true;

        public static Expression<Func<T, bool>> False<T>() => x => false;

        /// <summary>Both must hold; a null operand leaves the other unchanged.</summary>
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>>? left, Expression<Func<T, bool>>? right) =>
            Combine(left, right, Expression.AndAlso);

        /// <summary>Either may hold; a null operand leaves the other unchanged.</summary>
        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>>? left, Expression<Func<T, bool>>? right) =>
            Combine(left, right, Expression.OrElse);

        private static Expression<Func<T, bool>> Combine<T>(Expression<Func<T, bool>>? left, Expression<Func<T, bool>>? right,
            Func<Expression, Expression, BinaryExpression> combine)
        {
            if (left == null || right == null)
            {
                return (left ?? right)!;
            }

            var parameter = left.Parameters[0];
            var rightBody = new ParameterReplacer(right.Parameters[0], parameter).Visit(right.Body);
            return Expression.Lambda<Func<T, bool>>(combine(left.Body, rightBody), parameter);
        }

        private sealed class ParameterReplacer(ParameterExpression from, ParameterExpression to) : ExpressionVisitor
        {
            protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : node;
        }
    }
}
