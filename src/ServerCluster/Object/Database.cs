using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Tool.hbm2ddl;

namespace PELDEBEX.ServerCluster.Object
{
    /// <summary>
    /// The NHibernate session factory over PostgreSQL that every ObjectDao uses.
    /// </summary>
    public static class Database
    {
        public static ISessionFactory SessionFactory { get; private set; }

        /// <summary>
        /// Reads the *.hbm.xml mappings of this assembly, creates the tables and columns that the
        /// database lacks, and builds the session factory.
        /// </summary>
        public static void Configure(string connectionString)
        {
            var configuration = new Configuration();
            configuration.DataBaseIntegration(db =>
            {
                db.Dialect<PostgreSQL83Dialect>();
                db.Driver<NpgsqlDriver>();
                db.ConnectionString = connectionString;
            });
            configuration.AddAssembly(typeof(Database).Assembly);
            new SchemaUpdate(configuration).Execute(false, true);
            SessionFactory = configuration.BuildSessionFactory();
        }
    }
}
