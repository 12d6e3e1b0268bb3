using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.IO;
using System.Data;
using System.Threading;

namespace ZENTATRO.HitCall.Database {
    public class SQLiteDatabase
    {
        /// <summary>
        /// File name appended to the application data folder, and also used for the legacy
        /// location.
        /// </summary>
        public const string DATABASE_NAME = "HitCall.s3db";
        /// <summary>
        /// Single connection shared by every method; it is opened and closed around each call, not
        /// held open.
        /// </summary>
        private SQLiteConnection sqliteConnection;
        /// <summary>
        /// Serialises All, Query and QueryOpenTransaction; Row is covered because it goes through
        /// All.
        /// </summary>
        private Object lockThis;

        /// <summary>
        /// Copies the legacy file only when the new file is absent and the old one exists. Any copy
        /// error is swallowed, in which case Connect sees no file and creates a fresh database.
        /// </summary>
        private static void TryCopyOldDB(string newDb)
        {
            string appDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string oldDb = appDir + @"\HitCall\" + DATABASE_NAME;

            if (!File.Exists(newDb) && File.Exists(oldDb))
            {
                try
                {
                    File.Copy(oldDb, newDb);
                }
                catch (Exception)
                { }

            }
        }

        /// <summary>
        /// Returns the database file path.
        /// </summary>
        public static string GetDatabasePath()
        {
            // The name is concatenated with no separator added, so it is appended directly to
            // whatever ApplicationDataFolder returns.
            string d = FolderManager.Instance.ApplicationDataFolder + DATABASE_NAME;

            // The copy runs before the path is returned, so Connect's File.Exists check sees a
            // copied file and skips PopulateDatabase.
            TryCopyOldDB(d);

            return d;
        }

        public SQLiteDatabase()
        {
            // The lock must exist before Connect, because Connect already runs queries.
            this.lockThis = new Object();
            Connect(GetDatabasePath());
        }

        /// <summary>
        /// A trial open and close with the password decides the path. If it fails for any reason,
        /// the file is opened without a password, ChangePassword sets the password, and a new
        /// connection string with the password is built. The returned connection is always closed,
        /// which is what the wait loops expect.
        /// </summary>
        private SQLiteConnection InitSqliteConnection(string database)
        {
            const string password = "<database-password>";
            SQLiteConnection connection;
            try
            {
                connection = new SQLiteConnection(string.Format("Data Source={0};Password={1}", database, password));
                connection.Open();
                connection.Close();
            }
            catch
            {
                connection = new SQLiteConnection(string.Format("Data Source={0}", database));
                connection.Open();
                connection.ChangePassword(password);
                connection.Close();
                connection = new SQLiteConnection(string.Format("Data Source={0};Password={1}", database, password));
            }
            return connection;
        }

        public void Connect(string database)
        {
            // Checked before InitSqliteConnection, because opening the connection creates the
            // file.
            bool newlyCreated = !File.Exists(database);
            sqliteConnection = InitSqliteConnection(database);

            //If database doesn't exist, populate it....
            if (newlyCreated)
            {
                PopulateDatabase(database);
            }

            string sqlUserVer = "PRAGMA user_version";

            int userVersion;
            // A new file starts at user_version 0, so even a freshly populated database runs every
            // update. If parsing fails, userVersion stays 0.
            int.TryParse(this.Row(sqlUserVer, new object[1]).ItemArray[0].ToString(), out userVersion);
            // Example: at version 7 with 10 steps, this runs steps 8, 9 and 10, and each step
            // records its own number as it finishes.
            for (; userVersion < DatabaseUpdates.getUpdates().Count && !userVersion.Equals(DatabaseUpdates.getUpdates().Count); ++userVersion)
            {
                executeDatabaseUpdate(userVersion);
            }
        }

        /// <summary>
        /// Creates the base tables only. call_history comes from update 2, and the migrations then
        /// reshape these tables further, such as tasks.id becoming task_id in step 8.
        /// </summary>
        public void PopulateDatabase(string database)
        {
            string createUploadQueueTableSql = @"CREATE TABLE [upload_queue] (
                [id] INTEGER  NOT NULL PRIMARY KEY,
                [api_key] VARCHAR(255) NOT NULL,
                [task_id] INTEGER  NULL,
                [filename] VARCHAR(1000)  NULL,
                [uploading] BOOLEAN DEFAULT '0' NOT NULL
            )";
            this.Query(createUploadQueueTableSql);
            string createUsersTableSql = @"CREATE TABLE [users] (
                [id] INTEGER NOT NULL PRIMARY KEY,
                [email] VARCHAR(1000) NULL,
                [password] VARCHAR(1000) NULL,
                [pin] VARCHAR(10) NULL,
                [api_key] VARCHAR(255) NULL,
                [remember_login] BOOLEAN DEFAULT '0' NOT NULL,
                [expires] DATETIME NULL
            )";
            this.Query(createUsersTableSql);
            string createSettingsTableSql = @"CREATE TABLE [settings] (
                [id] INTEGER  NOT NULL PRIMARY KEY,
                [api_key] VARCHAR(255) NOT NULL,
                [key] VARCHAR(1000)  NULL,
                [value] VARCHAR(1000)  NULL
            )";
            this.Query(createSettingsTableSql);

            string createCampaignsTableSql = @"CREATE TABLE [campaigns] (
                [id] INTEGER  NOT NULL,
                [api_key] VARCHAR(255) NOT NULL,
                [json] TEXT NULL,
                [updated] TEXT NULL,
                [tasks_updated] TEXT NULL
            )";
            this.Query(createCampaignsTableSql);

            string createTasksTableSql = @"CREATE TABLE [tasks] (
                [id] INTEGER  NOT NULL PRIMARY KEY,
                [call_list_id] INTEGER DEFAULT NULL,
                [api_key] VARCHAR(255) NOT NULL,
                [campaign_id] INTEGER  NOT NULL,
                [json] TEXT NULL,
                [json_response] TEXT NULL
            )";
            this.Query(createTasksTableSql);

            string createApiRequestQueueTableSql = @"CREATE TABLE [api_request_queue] (
                    [id] INTEGER  NOT NULL PRIMARY KEY AUTOINCREMENT ,
                    [api_key] VARCHAR(255) NOT NULL,
                    [url] VARCHAR(255) NULL,
                    [request] TEXT NULL,
                    [created] DATETIME NULL,
                    [waitAction] BOOLEAN DEFAULT '0' NOT NULL,
                    [waitFiles] BOOLEAN DEFAULT '0' NOT NULL,
                    [requestFailed] BOOLEAN DEFAULT '0' NOT NULL,
                    [parent_id] INTEGER DEFAULT NULL,
                    [resource_id] INTEGER DEFAULT NULL,
                    [vektori_status] VARCHAR(255) NULL
                )";
            this.Query(createApiRequestQueueTableSql);

            string createApiRequestQueueFilesTableSql = @"CREATE TABLE [api_request_queue_files] (
                    [id] INTEGER  NOT NULL PRIMARY KEY AUTOINCREMENT,
                    [request_queue_id] INTEGER NOT NULL,
                    [request] TEXT NULL,
                    [filename] VARCHAR(255) NULL
                )";
            this.Query(createApiRequestQueueFilesTableSql);
        }

        /// <summary>
        /// Returns a DataTable result set.
        /// </summary>
        public DataTable All(string sql, params object[] parameters)
        {
            lock (lockThis)
            {
                DataTable dt = new DataTable();
                try
                {
                    // Waits for a connection left open by a BeginTransaction/EndTransaction pair
                    // before reopening it.
                    while (sqliteConnection.State != ConnectionState.Closed)
                    {
                        Thread.Sleep(100);
                    }
                    sqliteConnection.Open();
                    SQLiteCommand cmd = new SQLiteCommand(sql, sqliteConnection);
                    SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd);

                    foreach (object obj in parameters)
                    {
                        SQLiteParameter p = new SQLiteParameter();
                        // Unnamed parameters bind to placeholders in order. Null stays null and
                        // every other value is passed as its ToString text.
                        p.Value = (obj == null ? null : obj.ToString());
                        cmd.Parameters.Add(p);
                    }

                    adapter.Fill(dt);

                    sqliteConnection.Close();
                }
                catch (Exception exception)
                {
                    // Closes before rethrowing so that later calls do not spin forever in the wait
                    // loop.
                    sqliteConnection.Close();
                    throw exception;
                }
                return dt;
            }
        }

        /// <summary>
        /// Returns a single datarow.
        /// </summary>
        public DataRow Row(string sql, params object[] parameters)
        {
            // Stays null when the query returns no rows.
            DataRow row = null;
            try
            {
                DataTable dt = this.All(sql, parameters);
                if (dt.Rows.Count > 0)
                {
                    row = dt.Rows[0];
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return row;
        }


        /// <summary>
        /// Begin a custom SQLite transaction
        /// </summary>
        public void BeginTransaction()
        {
            // Takes no lock. The connection stays open after "begin" until EndTransaction closes
            // it, and All and Query keep waiting until then.
            while (sqliteConnection.State != ConnectionState.Closed) { Thread.Sleep(100); }
            sqliteConnection.Open();
            SQLiteCommand cmd = new SQLiteCommand("begin", sqliteConnection);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs every statement between one begin and end. A SQLiteException on one statement is
        /// swallowed and the loop continues, so the other statements are still committed. Any other
        /// failure ends or closes the transaction and returns without rethrowing. A null list does
        /// nothing.
        /// </summary>
        public void QueryOpenTransaction(List<OpenQueryParam> queryList)
        {
            if (queryList == null)
            {
                return;
            }
            lock (lockThis)
            {
                SQLiteCommand cmd;
                try
                {
                    this.BeginTransaction();
                    foreach (OpenQueryParam qParam in queryList)
                    {
                        cmd = new SQLiteCommand(sqliteConnection);
                        cmd.CommandText = qParam.SqlQuery;

                        foreach (object obj in qParam.Params)
                        {
                            SQLiteParameter p = new SQLiteParameter();
                            // Unlike All, a null parameter is bound here as an empty string.
                            p.Value = (obj == null ? string.Empty : obj.ToString());
                            cmd.Parameters.Add(p);
                        }

                        try
                        {
                            cmd.ExecuteNonQuery();
                            if (qParam.SqlQuery.StartsWith("INSERT", StringComparison.CurrentCultureIgnoreCase))
                            {
                                this.LastInsertId();
                            }

                            cmd.Dispose();
                        }
                        catch (SQLiteException)
                        {
                            try { cmd.Dispose(); }
                            catch { }
                        }
                    }
                    this.EndTransaction();
                }
                catch
                {
                    try { this.EndTransaction(); }
                    catch { sqliteConnection.Close(); }
                    return;
                }
            }
        }

        /// <summary>
        /// END commits the transaction opened by BeginTransaction, and closing the connection
        /// releases the callers waiting in All and Query.
        /// </summary>
        public void EndTransaction()
        {
            SQLiteCommand cmd = new SQLiteCommand("end", sqliteConnection);
            cmd.ExecuteNonQuery();
            sqliteConnection.Close();
        }


        /// <summary>
        /// Executes a query (ex: INSERT, UPDATE,..) and returns the number of rows affected.
        /// </summary>
        public int Query(string sql, params object[] parameters)
        {
            // Returns the number of rows affected, but for SQL starting with INSERT it returns the
            // new rowid. For example, a one-row insert given id 42 returns 42, not 1.
            lock (lockThis)
            {
                int result = 0;

                while (sqliteConnection.State != ConnectionState.Closed) { Thread.Sleep(100); }
                sqliteConnection.Open();
                SQLiteCommand cmd = new SQLiteCommand(sqliteConnection);
                cmd.CommandText = sql;

                foreach (object obj in parameters)
                {
                    SQLiteParameter p = new SQLiteParameter();
                    // A null parameter becomes an empty string, as in QueryOpenTransaction.
                    p.Value = (obj == null ? string.Empty : obj.ToString());
                    cmd.Parameters.Add(p);
                }

                try
                {
                    result = cmd.ExecuteNonQuery();
                    if (sql.StartsWith("INSERT", StringComparison.CurrentCultureIgnoreCase))
                    {
                        result = this.LastInsertId();
                    }
                    cmd.Dispose();
                    sqliteConnection.Close();
                }
                catch (SQLiteException sqle)
                {
                    // The connection is closed before rethrowing, keeping the state every caller
                    // waits for.
                    cmd.Dispose();
                    sqliteConnection.Close();
                    throw sqle;
                }
                return result;
            }
        }

        /// <summary>
        /// Returns the ID of the last insert row.
        /// </summary>
        private int LastInsertId()
        {
            // last_insert_rowid() is tracked per connection, so this must run while the connection
            // that made the insert is still open. It returns 0 if no row comes back.
            int intResult = 0;

            DataRowCollection rows = _Query("SELECT last_insert_rowid() AS RowId");

            if (rows.Count > 0)
            {
                intResult = Convert.ToInt32(rows[0]["RowId"]);
            }

            return intResult;
        }


        /// <summary>
        /// Takes no lock and neither opens nor closes the connection; the caller must already hold
        /// it open.
        /// </summary>
        private DataRowCollection _Query(string sql, params object[] parameters)
        {
            DataTable dt = new DataTable();
            SQLiteCommand cmd = new SQLiteCommand(sql, sqliteConnection);
            SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd);

            foreach (object obj in parameters)
            {
                SQLiteParameter p = new SQLiteParameter();
                p.Value = (obj == null ? null : obj.ToString());
                cmd.Parameters.Add(p);
            }

            adapter.Fill(dt);
            return dt.Rows;
        }

        /// <summary>
        /// Runs the step keyed fromversion + 1, so starting from version 0 applies key 1.
        /// </summary>
        private void executeDatabaseUpdate(int fromversion)
        {
            String[] sql = DatabaseUpdates.getUpdates()[fromversion + 1];
            foreach (string s in sql)
            {
                this.Query(s);
            }
            // The version is recorded only after every statement of the step succeeds. A
            // SQLiteException propagates out of Connect and leaves the version unchanged.
            this.Query(String.Format("PRAGMA user_version = {0}", fromversion+1));
        }
    }

}
