using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;

namespace PELDEBEX.ServerCluster.Object
{
    /// <summary>
    /// Builds LINQ queries over a mapped type without a session. Each execution opens a session,
    /// runs the query there through NHibernate, reads the whole result and closes the session, so
    /// no session is shared between threads and no connection stays checked out.
    /// </summary>
    internal sealed class SessionQueryProvider : IQueryProvider
    {
        private readonly Func<ISession, IQueryable> m_root;

        public SessionQueryProvider(Func<ISession, IQueryable> root)
        {
            m_root = root;
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new SessionQuery<TElement>(this, expression);
        }

        public IQueryable CreateQuery(Expression expression)
        {
            var queryType = typeof(SessionQuery<>).MakeGenericType(expression.Type.GetGenericArguments()[0]);
            return (IQueryable)Activator.CreateInstance(queryType, this, expression);
        }

        public TResult Execute<TResult>(Expression expression)
        {
            using (var session = Database.SessionFactory.OpenSession())
            {
                var root = m_root(session);
                return root.Provider.Execute<TResult>(Bind(expression, root));
            }
        }

        public object Execute(Expression expression)
        {
            return Execute<object>(expression);
        }

        internal List<TElement> ExecuteList<TElement>(Expression expression)
        {
            using (var session = Database.SessionFactory.OpenSession())
            {
                var root = m_root(session);
                return root.Provider.CreateQuery<TElement>(Bind(expression, root)).ToList();
            }
        }

        /// <summary>
        /// Puts the session's own query in place of this provider's root.
        /// </summary>
        private Expression Bind(Expression expression, IQueryable root)
        {
            return new RootBinder(this, root.Expression).Visit(expression);
        }

        private sealed class RootBinder : ExpressionVisitor
        {
            private readonly SessionQueryProvider m_provider;
            private readonly Expression m_root;

            public RootBinder(SessionQueryProvider provider, Expression root)
            {
                m_provider = provider;
                m_root = root;
            }

            protected override Expression VisitConstant(ConstantExpression node)
            {
                return node.Value is IQueryable query && query.Provider == m_provider ? m_root : node;
            }
        }
    }
}
