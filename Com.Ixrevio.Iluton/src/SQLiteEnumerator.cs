namespace Com.Ixrevio.Iluton {

    using System;
    using System.Collections.Generic;
    using System.Data.Linq;
    using System.Data.Linq.Mapping;
    using System.Data.SQLite;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Bộ điều khiển vòng lặp tác động lên SQLite.
    /// </summary>
    /// <remarks>
    /// Kết nối đến database giúp truy vấn, trả về kết quả, và.... tạo bảng.
    /// </remarks>
    public class SQLiteEnumerator {

        private static IlutonLogger logger = IlutonLogger.GetLogger("SQLiteEnumerator", null);

        private readonly string DataSource;

        public SQLiteEnumerator(string source = null) {
            if (string.IsNullOrEmpty(source)) {
                // Only null or empty selects the default path; a whitespace source is used as
                // given.
                DataSource = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Iluton\data.db";
            } else {
                DataSource = source;
            }
        }

        /// <summary>
        /// Connect to the database, it's use for execute query like (select, add, edit,...)
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="func">
        /// Function will call when this has connect success.<br />
        /// Example: Select a object from database<br />
        /// <br />
        /// Select five first elements at Account table that S-1-5-18 group belong to.<br />
        /// <br />
        /// The SQL string will be:<br />
        /// SELECT * FROM Account WHERE GroupT_ID = 'S-1-5-18' LIMIT 0,5<br />
        /// <br />
        /// Using LINQ statement:<br />
        /// db.Accounts.Where(x => x.GroupT_ID.Equals("S-1-5-18")).Take(5).All<br />
        /// <br />
        /// Using in SQLiteController object:<br />
        /// View the example section.
        /// </param>
        /// <param name="result">
        /// The result query with condition on func.
        /// </param>
        /// <returns>
        /// The callback has run success without exception errors.<br />
        /// Does query have result.
        /// </returns>
        private bool QueryDatabase<TResult>(Func<DataContext, TResult> func, out TResult result) {
            result = default(TResult);
            bool queried = false;
            try {
                using (SQLiteConnection sqlConn = new SQLiteConnection("Data Source=" + DataSource + ";Version=3;New=true;Journal Mode=Off;")) {
                    // No open connect when execute this
                    using (DataContext linq = new DataContext(sqlConn)) {
                        // Do query
                        result = func(linq);
                        queried = true;

                        // Close all connections
                        linq.Connection.Close();
                    }
                    sqlConn.Close();
                }
            } catch (Exception ex) {
                logger.Error("Working = " + Environment.CurrentDirectory);
                logger.Error("Source = " + DataSource);
                logger.Error(ex.ToString());
            }

            return queried;
        }

        public bool Any<TEntity>(Func<TEntity, bool> selector) where TEntity : class, new() {
            bool has;
            // The selector is a Func, not an expression, so all rows are loaded and filtered in
            // memory.
            return QueryDatabase<bool>(db => db.GetTable<TEntity>().Any(selector), out has) && has;
        }

        public bool Clear<TEntity>() where TEntity : class, new() {
            bool deleted;
            return QueryDatabase<bool>(db => {
                var table = db.GetTable<TEntity>();
                var rows = table.ToList();
                // Loads every row and deletes each by key on submit, so an empty table still
                // returns true.
                table.DeleteAllOnSubmit(rows);
                db.SubmitChanges();
                return true;
            }, out deleted) && deleted;
        }

        /// <summary>
        /// Create table was not exists.
        /// </summary>
        /// <remarks>
        /// Create table by definition at inner class Entity.
        /// </remarks>
        /// <typeparam name="TEntity">
        /// Using in dynamic generic type.
        /// </typeparam>
        /// <returns>
        /// The callback has run success without exception errors.<br />
        /// Does has create table successfully.
        /// </returns>
        public bool Create<TEntity>() {
            bool created;
            return QueryDatabase<bool>(db => {
                // Types without a Table attribute give an empty name and make the method return
                // false without touching the database.
                var tableName = ((TableAttribute) typeof(TEntity).GetCustomAttributes(typeof(TableAttribute), true).FirstOrDefault())?.Name ?? "";
                if (string.IsNullOrEmpty(tableName)) return false;

                // Get all properties's Entity was mapped database table,... because not use primary key,
                // don't need find identity object (memberinfo type is propertyinfo)
                var props = typeof(TEntity).GetProperties().Where(p => p.CustomAttributes.FirstOrDefault(x => x.AttributeType == typeof(ColumnAttribute)) != null).ToList();

                StringBuilder columns = new StringBuilder(); // I understand the mapping using string concatenation is mostly bad, //
                StringBuilder primaryKey = new StringBuilder(); // but there are was optimize in the memory from concatenation.

                foreach (var prop in props) {
                    var column = (ColumnAttribute) prop.GetCustomAttribute(typeof(ColumnAttribute));
                    if (column == null) continue;

                    // This column has separator then ", " begin with previous column
                    if (!string.IsNullOrEmpty(columns.ToString())) columns.Append(", ");

                    // This column name
                    columns.AppendFormat(string.IsNullOrEmpty(column.Name) ? prop.Name : column.Name);

                    // This column's type
                    columns.AppendFormat(" " + column.DbType);

                    if (column.IsPrimaryKey == true) {
                        // This column has separator then ", " begin with previous column
                        if (!string.IsNullOrEmpty(primaryKey.ToString())) primaryKey.Append(", ");

                        // This column belong to primary key.
                        primaryKey.Append(string.IsNullOrEmpty(column.Name) ? prop.Name : column.Name);
                    }
                }

                // There is no IF NOT EXISTS, so calling this when the table already exists throws
                // and returns false.
                db.ExecuteQuery<string>(
                    "CREATE TABLE " + tableName + "(" + columns.ToString() + (primaryKey.Length > 0 ? ", PRIMARY KEY ( " + primaryKey.ToString() + ")" : "") + ")"
                );
                db.SubmitChanges();
                return true;
            }, out created) && created;
        }

        public TEntity FirstOrDefault<TEntity>(Func<TEntity, bool> selector) where TEntity : class, new() {
            // Returns the default value both when nothing matches and when the query fails.
            return QueryDatabase(db => db.GetTable<TEntity>().FirstOrDefault(selector), out TEntity selected) ? selected : default(TEntity);
        }

        /// <summary>
        /// Insert an object to database.
        /// </summary>
        /// <typeparam name="TEntity">
        /// Base object will be insert.
        /// </typeparam>
        /// <param name="entity">
        /// The entity was defined the database table.<br />
        /// Value on this object will be insert to database if it have.
        /// </param>
        public bool Insert<TEntity>(TEntity entity) where TEntity : class, new() {
            bool added;
            return QueryDatabase<bool>(db => {
                db.GetTable<TEntity>().InsertOnSubmit(entity); // Insert new item
                db.SubmitChanges(); // Update database
                return true;
            }, out added) && added;
        }

        /// <summary>
        /// Determine if the table was created
        /// </summary>
        /// <remarks>
        /// Create table by definition at inner class Entity.
        /// </remarks>
        /// <typeparam name="TEntity">
        /// Using in dynamic generic type.
        /// </typeparam>
        /// <returns>
        /// The callback has run success without exception errors.<br />
        /// Does has create table successfully.
        /// </returns>
        public bool IsCreated<TEntity>() where TEntity : class, new() {
            bool exists;
            return QueryDatabase(db => {
                // Single throws when the type has no Table attribute, which is caught and reported
                // as false.
                string nameTable = ((TableAttribute) (typeof(TEntity).GetCustomAttributes(typeof(TableAttribute), true).Single())).Name;
                return db.ExecuteQuery<string>("SELECT name FROM sqlite_master WHERE type='table'").Any(x => x.Equals(nameTable));
            }, out exists) && exists;
        }

        /// <param name="selector">
        /// Select primary key, clone object, or change property.
        /// </param>
        public bool Remove<TEntity>(Func<TEntity, bool> selector) where TEntity : class, new() {
            bool added;
            return QueryDatabase<bool>(db => {
                // Materialized first so that rows are not deleted while the query is still being
                // enumerated.
                var rows = db.GetTable<TEntity>().Where(selector).ToList();
                foreach (var row in rows) {
                    db.GetTable<TEntity>().DeleteOnSubmit(row);
                }
                // Returns true even when no rows matched.
                db.SubmitChanges(); // Update database
                return true;
            }, out added) && added;
        }

        /// <param name="selector">
        /// Select primary key, clone object, or change property.
        /// </param>
        public List<TResult> Select<TEntity, TResult>(Func<TEntity, TResult> selector) where TEntity : class, new() {
            // The projection runs in memory over every row of the table.
            return QueryDatabase(db => db.GetTable<TEntity>().Select(selector).ToList(), out List<TResult> selected) ? selected : null;
        }

        public List<TEntity> ToList<TEntity>() where TEntity : class, new() {
            return QueryDatabase(db => db.GetTable<TEntity>().ToList(), out List<TEntity> selected) ? selected : null;
        }

        /// <param name="selector">
        /// Select primary key, clone object, or change property.
        /// </param>
        public bool Update<TEntity>(Func<TEntity, bool> selector, Action<TEntity> action) where TEntity : class, new() {
            bool added;
            return QueryDatabase<bool>(db => {
                // Rows stay tracked by this context, so changes made by the action are written on
                // submit; the table needs a primary key for that.
                var rows = db.GetTable<TEntity>().Where(selector);
                foreach (var row in rows) {
                    action(row);
                }
                db.SubmitChanges(); // Update database
                return true;
            }, out added) && added;
        }

        /// <param name="selector">
        /// Select primary key, clone object, or change property.
        /// </param>
        public List<TEntity> Where<TEntity>(Func<TEntity, bool> selector) where TEntity : class, new() {
            // Filtering happens in memory after loading the whole table; failure gives null.
            return QueryDatabase(db => db.GetTable<TEntity>().Where(selector).ToList(), out List<TEntity> selected) ? selected : null;
        }

        public void Execute(
            Action<SQLiteCommand> action
        ) {
            // Exceptions from opening or from the action reach the caller, unlike the other
            // methods here.
            using (SQLiteConnection sqlConn = new SQLiteConnection("Data Source=" + DataSource + ";Version=3;New=true;Journal Mode=Off;")) {
                sqlConn.Open();
                using (SQLiteCommand sqlCommand = new SQLiteCommand(sqlConn)) {
                    action(sqlCommand);
                }
                sqlConn.Close();
            }
        }
    }
}
