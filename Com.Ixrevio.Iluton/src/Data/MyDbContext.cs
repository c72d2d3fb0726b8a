/*
 * Sets up Entity Framework over SQLite. SQLiteConfiguration registers the SQLite provider
 * factories and services, and MyDbContext opens its own connection, turns off lazy loading and
 * creates the schema when the database is absent.
 */
using Com.Ixrevio.Iluton.Data.Models;
using Com.Ixrevio.Iluton.Helpers;
using System.Data.Entity;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using SQLite.CodeFirst;

namespace Com.Ixrevio.Iluton.Data
{
    public class SQLiteConfiguration : DbConfiguration
    {
        public SQLiteConfiguration()
        {
            this.SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            this.SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);

            this.SetProviderServices("System.Data.SQLite",
                (System.Data.Entity.Core.Common.DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(System.Data.Entity.Core.Common.DbProviderServices)));
        }
    }

    public class MyDbContext : DbContext
    {
        public MyDbContext()
            : base(new SQLiteConnection(ConfigurationHelper.DbPath()), true)
        {
            // The context owns its connection, so disposing the context closes it; related rows
            // load only through Include.
            Configuration.LazyLoadingEnabled = false;

            DbConfiguration.SetConfiguration(new SQLiteConfiguration());
        }

        public virtual DbSet<WorkDiaryModel> OrderModel { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {

            // SqliteCreateDatabaseIfNotExists builds tables from this model only when the database
            // does not yet exist.
            var sqliteConnectionInitializer = new SqliteCreateDatabaseIfNotExists<MyDbContext>(modelBuilder);
            Database.SetInitializer(sqliteConnectionInitializer);
        }
    }
}
