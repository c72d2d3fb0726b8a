// Stand-in for the SQLite.CodeFirst package (not served here): an EF6 initializer that creates the
// model's tables when the database file is new, and leaves an existing database as it is.
using System.Data.Common;
using System.Data.Entity;
using System.IO;
using System.Linq;

namespace SQLite.CodeFirst
{
    /// <summary>
    /// Creates one table per entity set, but only when the Data Source file is missing. Unlike
    /// SQLite.CodeFirst, this stub writes no foreign keys or indexes.
    /// </summary>
    public class SqliteCreateDatabaseIfNotExists<TContext> : IDatabaseInitializer<TContext> where TContext : DbContext
    {
        private readonly DbModelBuilder modelBuilder;

        public SqliteCreateDatabaseIfNotExists(DbModelBuilder modelBuilder)
        {
            this.modelBuilder = modelBuilder;
        }

        public void InitializeDatabase(TContext context)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = context.Database.Connection.ConnectionString };
            string file = builder.ContainsKey("Data Source") ? builder["Data Source"] as string : null;
            if (string.IsNullOrEmpty(file) || File.Exists(file)) return;

            var model = modelBuilder.Build(context.Database.Connection);
            foreach (var set in model.StoreModel.Container.EntitySets)
            {
                var columns = set.ElementType.Properties.Select(p =>
                    $"[{p.Name}] {(p.IsStoreGeneratedIdentity ? "INTEGER PRIMARY KEY AUTOINCREMENT" : p.TypeName + (p.Nullable ? "" : " NOT NULL"))}").ToList();
                var keys = set.ElementType.KeyProperties.Where(p => !p.IsStoreGeneratedIdentity).Select(p => $"[{p.Name}]").ToList();
                if (keys.Count > 0) columns.Add($"PRIMARY KEY ({string.Join(", ", keys)})");
                context.Database.ExecuteSqlCommand($"CREATE TABLE [{set.Table}] ({string.Join(", ", columns)})");
            }
        }
    }
}
