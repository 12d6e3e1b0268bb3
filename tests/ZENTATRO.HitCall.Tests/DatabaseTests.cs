using System;
using System.Data.SQLite;
using System.IO;
using Xunit;
using ZENTATRO.HitCall.Database;

namespace ZENTATRO.HitCall.Tests
{
    public class DatabaseTests
    {
        static string NewDatabaseFile()
        {
            var file = TestEnvironment.DataFolder + SQLiteDatabase.DATABASE_NAME;
            // File.Delete does nothing when the file is absent, so this also works on a first run.
            File.Delete(file);
            return file;
        }

        static long UserVersion(SQLiteDatabase db)
        {
            return Convert.ToInt64(db.Row("PRAGMA user_version").ItemArray[0]);
        }

        [Fact]
        public void ANewFileGetsTheSchemaAndEveryUpdateStepOnce()
        {
            var file = NewDatabaseFile();

            var db = new SQLiteDatabase();
            Assert.Equal(DatabaseUpdates.getUpdates().Count, UserVersion(db));
            Assert.NotNull(db.Row("SELECT * FROM sqlite_master WHERE name = 'call_history'"));
            // The returned row id is used below to read the same row through a second instance.
            int id = db.Query("INSERT INTO settings (api_key, key, value) VALUES (?, ?, ?)", "k", "Language", "fi_FI");

            // a second open finds the file at the last version: a step run again would fail on its existing tables
            var again = new SQLiteDatabase();
            Assert.Equal(DatabaseUpdates.getUpdates().Count, UserVersion(again));
            Assert.Equal("fi_FI", again.Row("SELECT value FROM settings WHERE id = ?", id)["value"]);

            using (var plain = new SQLiteConnection("Data Source=" + file))
            {
                plain.Open();
                // A plain connection given only the path cannot read even the schema table of the
                // file the class wrote.
                Assert.Throws<SQLiteException>(() => new SQLiteCommand("SELECT count(*) FROM sqlite_master", plain).ExecuteScalar());
            }
        }

        [Fact]
        public void QueryReturnsTheNewRowIdForAnInsertAndTheRowCountOtherwise()
        {
            NewDatabaseFile();
            var db = new SQLiteDatabase();

            int first = db.Query("INSERT INTO settings (api_key, key, value) VALUES (?, ?, ?)", "k", "a", "1");
            int second = db.Query("INSERT INTO settings (api_key, key, value) VALUES (?, ?, ?)", "k", "b", "2");

            // Row ids follow one after another, while the UPDATE returns the two rows it changed
            // instead of an id.
            Assert.Equal(first + 1, second);
            Assert.Equal(2, db.Query("UPDATE settings SET value = ? WHERE api_key = ?", "3", "k"));
        }
    }
}
