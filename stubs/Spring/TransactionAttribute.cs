// Stand-in for Spring.NET's TransactionAttribute (namespace Spring.Transaction.Interceptor), which
// no package registry here serves. Metadata only: nothing reads it, and no transaction is begun
// because of it.
using System;
using System.Data;

namespace Spring.Transaction.Interceptor
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute()
        {
        }

        public TransactionAttribute(IsolationLevel isolationLevel)
        {
            IsolationLevel = isolationLevel;
        }

        public IsolationLevel IsolationLevel { get; }

        public bool ReadOnly { get; set; }
    }
}
