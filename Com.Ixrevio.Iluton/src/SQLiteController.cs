namespace Com.Ixrevio.Iluton {
    using System;
    using System.Collections.Generic;
    using System.Data.Linq;
    using System.Data.Linq.Mapping;
    using System.Data.Odbc;
    using System.Data.SQLite;
    using System.Linq;
    using System.Reflection;
    using System.Text;

    /// <summary>
    /// Bộ điều khiển tác động lên SQLite.
    /// </summary>
    /// <remarks>
    /// Kết nối đến database giúp truy vấn, trả về kết quả, và.... tạo bảng.
    /// </remarks>
    public class SQLiteController {

        private static IlutonLogger logger = IlutonLogger.GetLogger("SQLiteController", null);

        /// <summary>
        /// Đường dẫn tập tin của Database.
        /// </summary>
        public string DataSource {
            get;
        }

        /// <summary>
        /// A null, empty or whitespace source falls back to Iluton\data.db under the common
        /// application data folder.
        /// </summary>
        public SQLiteController(string source = null) {
            if (string.IsNullOrWhiteSpace(source)) {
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
                // Each call opens its own connection and closes it on exit, so no state is shared
                // between calls.
                using (SQLiteConnection sqlConn = new SQLiteConnection("Data Source=" + DataSource + ";Version=3;New=true;Journal Mode=Off;")) {
                    // No open connect when execute this
                    using (DataContext linq = new DataContext(sqlConn)) {
                        // Do query
                        result = func(linq);
                        // Set only after the callback returns, so any exception leaves the result
                        // at default and the method returns false.
                        queried = true;

                        // Close all connections
                        linq.Connection.Close();
                    }
                    sqlConn.Close();
                }
            } catch (Exception ex) {
                // Failures are logged and swallowed; callers see only false, or null from the list
                // methods.
                logger.Error("Working = " + Environment.CurrentDirectory);
                logger.Error("Source = " + DataSource);
                logger.Error(ex.ToString());
            }

            return queried;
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

                // Columns are emitted in reflection order of the properties, each as name followed
                // by its DbType text.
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

                    // All key columns are collected into one composite PRIMARY KEY clause; with
                    // none, the table has no such clause.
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
            return QueryDatabase<bool>(db => {
                // Single throws when the type has no Table attribute, which is caught and reported
                // as false.
                string nameTable = ((TableAttribute) (typeof(TEntity).GetCustomAttributes(typeof(TableAttribute), true).Single())).Name;
                // Matching is case-sensitive against the names listed in sqlite_master.
                return db.ExecuteQuery<string>("SELECT name FROM sqlite_master WHERE type='table'").Any(x => x.Equals(nameTable));
            }, out exists) && exists;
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
                // Duplicate primary keys fail on submit, and the method then returns false.
                db.GetTable<TEntity>().InsertOnSubmit(entity); // Insert new item
                db.SubmitChanges(); // Update database
                return true;
            }, out added) && added;
        }

        /// <summary>
        /// Drop a table.
        /// </summary>
        /// <typeparam name="TEntity">
        /// Base object will be drop.
        /// </typeparam>
        public bool Drop<TEntity>() where TEntity : class, new() {
            bool removed;
            return QueryDatabase<bool>(db => {
                string tableName = ((TableAttribute) typeof(TEntity).GetCustomAttributes(typeof(TableAttribute), true).FirstOrDefault())?.Name ?? "";
                // With no Table attribute the name is empty and the statement fails, returning
                // false.
                db.ExecuteQuery<string>(" DROP TABLE " + tableName);
                db.SubmitChanges();
                return true;
            }, out removed) && removed;
        }

        /// <summary>
        /// Backup data from database table "IlutonLicense".
        /// </summary>
        /// <returns>
        /// The callback has run success without exception errors.<br />
        /// Does has create table successfully.
        /// </returns>
        public bool InsertDataBackup() {
            bool added;
            return QueryDatabase<bool>(db => {
                // The target table IlutonLicenseBK must already exist with these columns; rows
                // already in it with the same key make the whole copy fail.
                db.ExecuteQuery<string>(
             @" INSERT INTO IlutonLicenseBK(GroupID,LicenseID,LicenseVersion,Name,CreateDate,StartDate,EndDate,CardQuantity,ReceiverQuantity)
                                            SELECT GroupID, LicenseID, LicenseVersion, Name, CreateDate, StartDate, EndDate, CardQuantity, ReceiverQuantity
                                            FROM IlutonLicense"
                );
                db.SubmitChanges();
                return true;
            }, out added) && added;
        }

        /// <summary>
        /// Restore backup from database table "IlutonLicenseBK".
        /// </summary>
        /// <returns>
        /// The callback has run success without exception errors.<br />
        /// Does has create table successfully.
        /// </returns>
        public bool RollDataBackup() {
            bool added;
            return QueryDatabase<bool>(db => {
                // Rows are added, not replaced, so restoring over license rows with the same keys
                // fails rather than overwriting.
                db.ExecuteQuery<string>(
             @" INSERT INTO IlutonLicense(GroupID,LicenseID,LicenseVersion,Name,CreateDate,StartDate,EndDate,CardQuantity,ReceiverQuantity)
                                            SELECT GroupID, LicenseID, LicenseVersion, Name, CreateDate, StartDate, EndDate, CardQuantity, ReceiverQuantity
                                            FROM IlutonLicenseBK"
                );
                db.SubmitChanges();
                return true;
            }, out added) && added;
        }

        public List<TEntity> All<TEntity>() where TEntity : class, new() {
            // Returns null on any failure, not an empty list.
            return QueryDatabase(db => db.GetTable<TEntity>().ToList(), out List<TEntity> selected) ? selected : null;
        }

        /// <summary>
        /// Unlike QueryDatabase, exceptions from opening or from the action reach the caller.
        /// </summary>
        public void Execute( 
            Action<SQLiteCommand> action
        ) {
            using (SQLiteConnection sqlConn = new SQLiteConnection("Data Source=" + DataSource + ";Version=3;New=true;Journal Mode=Off;")) {
                sqlConn.Open();
                using (SQLiteCommand sqlCommand = new SQLiteCommand(sqlConn)) {
                    action(sqlCommand);
                }
                sqlConn.Close();
            }
        }

        public bool? Any<TEntity>(
            string consider
        ) where TEntity : class, new() {
            // If the command throws, the exception propagates, so the -1 is never returned.
            int count = -1;
            Execute(cmd => {
                // Uses the Table attribute name, as Create does, and inserts the condition text
                // unchanged into the SQL.
                cmd.CommandText = "SELECT count(*) FROM " + TableName<TEntity>() + " WHERE " + consider;
                count = Convert.ToInt32(cmd.ExecuteScalar());
            });
            // The nullable return type is never null here; the result is true only for a positive
            // count.
            return count > 0;
        }

        public long Max<TEntity>(string property, string condition = "") where TEntity : class, new() {
            long max = 0;
            Execute(cmd => {
                if (string.IsNullOrWhiteSpace(condition)) {
                    cmd.CommandText = "SELECT MAX(" + property + ") FROM " + TableName<TEntity>();
                } else {
                    cmd.CommandText = "SELECT MAX(" + property + ") FROM " + TableName<TEntity>() + " WHERE " + condition;
                }
                object temp = cmd.ExecuteScalar();
                // MAX over no rows yields DBNull, so an empty table or no match returns 0.
                if (temp != null && !Convert.IsDBNull(temp)) max = Convert.ToInt64(temp);
            });
            return max;
        }

        /// <summary>
        /// The Table attribute's name, or the class name for a type without one.
        /// </summary>
        private static string TableName<TEntity>() {
            return ((TableAttribute) typeof(TEntity).GetCustomAttributes(typeof(TableAttribute), true).FirstOrDefault())?.Name ?? typeof(TEntity).Name;
        }
    }
}
