using System.Linq;

namespace PELDEBEX.ServerCluster.Object
{
    /// <summary>
    /// Reads and writes one mapped type. Every call runs in a session of its own, so a DAO can be
    /// used from many threads at once.
    /// </summary>
    public class ObjectDao<T>
    {
        /// <summary>
        /// A LINQ query that runs in the database when it is read, in a session opened for that
        /// read and closed after it.
        /// </summary>
        public IQueryable<T> GetQuery()
        {
            return new SessionQueryProvider(session => session.Query<T>()).CreateQuery<T>(null);
        }

        public virtual T Save(T item)
        {
            using (var session = Database.SessionFactory.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                session.Save(item);
                transaction.Commit();
            }
            return item;
        }

        public void Update(T item)
        {
            using (var session = Database.SessionFactory.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                session.Update(item);
                transaction.Commit();
            }
        }
    }
}
