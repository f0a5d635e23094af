/*
 * A LINQ query that holds an expression and its SessionQueryProvider but no session. Reading it
 * passes the expression to the provider, which runs it in a new session and returns a full list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace PELDEBEX.ServerCluster.Object
{
    /// <summary>
    /// A query that SessionQueryProvider runs, each read in a session of its own.
    /// </summary>
    internal sealed class SessionQuery<T> : IOrderedQueryable<T>
    {
        private readonly SessionQueryProvider m_provider;

        public SessionQuery(SessionQueryProvider provider, Expression expression)
        {
            m_provider = provider;
            // With no expression given, the query becomes its own root: a constant that RootBinder
            // later swaps for the session's query.
            Expression = expression ?? Expression.Constant(this);
        }

        public Expression Expression { get; }
        public Type ElementType => typeof(T);
        public IQueryProvider Provider => m_provider;

        public IEnumerator<T> GetEnumerator()
        {
            // Each enumeration runs the query again, and all results are loaded before that
            // session closes.
            return m_provider.ExecuteList<T>(Expression).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
