// Working replacement of LinqToTwitter's LINQ provider: a query's equality conditions become one request to
// Twitter, and the rest of the query runs over the object that the answer fills.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace LinqToTwitter
{
    internal class TwitterQuery<T> : IOrderedQueryable<T>
    {
        public TwitterQuery(IQueryProvider provider, Expression expression)
        {
            Provider = provider;
            Expression = expression ?? Expression.Constant(this);
        }

        public Type ElementType { get { return typeof(T); } }

        public Expression Expression { get; private set; }

        public IQueryProvider Provider { get; private set; }

        public IEnumerator<T> GetEnumerator()
        {
            return Provider.Execute<IEnumerable<T>>(Expression).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    internal class TwitterQueryProvider<T> : ExpressionVisitor, IQueryProvider where T : new()
    {
        private readonly TwitterContext context;
        private IQueryable<T> answer;

        public TwitterQueryProvider(TwitterContext context)
        {
            this.context = context;
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new TwitterQuery<TElement>(this, expression);
        }

        public IQueryable CreateQuery(Expression expression)
        {
            throw new NotSupportedException();
        }

        public object Execute(Expression expression)
        {
            return Execute<object>(expression);
        }

        public TResult Execute<TResult>(Expression expression)
        {
            T query = new T();
            ReadConditions(expression, query);
            context.Load(query);
            answer = new[] { query }.AsQueryable();
            return answer.Provider.Execute<TResult>(Visit(expression));
        }

        // Puts the answer where the query's source stood.
        protected override Expression VisitConstant(ConstantExpression node)
        {
            return node.Value is TwitterQuery<T> ? Expression.Constant(answer, typeof(IQueryable<T>)) : node;
        }

        private static void ReadConditions(Expression expression, T query)
        {
            MethodCallExpression call = expression as MethodCallExpression;
            if (call == null) return;
            if (call.Method.Name == "Where") ReadCondition(((LambdaExpression)((UnaryExpression)call.Arguments[1]).Operand).Body, query);
            ReadConditions(call.Arguments[0], query);
        }

        // Sets the member of each "member == value" (joined by &&) to the value.
        private static void ReadCondition(Expression condition, T query)
        {
            BinaryExpression binary = condition as BinaryExpression;
            if (binary == null) return;
            if (binary.NodeType == ExpressionType.AndAlso)
            {
                ReadCondition(binary.Left, query);
                ReadCondition(binary.Right, query);
            }
            if (binary.NodeType != ExpressionType.Equal) return;
            MemberExpression member = MemberOf(binary.Left) ?? MemberOf(binary.Right);
            if (member == null) return;
            Expression valueExpression = member == MemberOf(binary.Left) ? binary.Right : binary.Left;
            object value = Expression.Lambda(valueExpression).Compile().DynamicInvoke();
            PropertyInfo property = (PropertyInfo)member.Member;
            property.SetValue(query, property.PropertyType.IsEnum ? Enum.ToObject(property.PropertyType, value) : Convert.ChangeType(value, property.PropertyType), null);
        }

        private static MemberExpression MemberOf(Expression expression)
        {
            if (expression.NodeType == ExpressionType.Convert) expression = ((UnaryExpression)expression).Operand;
            MemberExpression member = expression as MemberExpression;
            return member != null && member.Expression is ParameterExpression ? member : null;
        }
    }
}
