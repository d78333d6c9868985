using System;
using System.Linq.Expressions;

namespace Normevex.Core.Extensions
{
    /// <summary>
    /// Reads a property's name from a lambda that reads it, such as () => Id.
    /// </summary>
    public static class PropertyExtractor
    {
        public static string GetPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            var body = propertyExpression.Body is UnaryExpression unary ? unary.Operand : propertyExpression.Body;
            var member = body as MemberExpression;
            if (member == null)
            {
                throw new ArgumentException("The expression does not read a property.", nameof(propertyExpression));
            }

            return member.Member.Name;
        }
    }
}
