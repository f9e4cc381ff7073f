/*
 * Exercises SQLiteDatabase against a real file: opening, journal modes, changed-row counts, scalar
 * reads, and the QuerySingle and QueryMultiple forms that map rows onto plain values or onto
 * objects through the default mapper, the all-field mapper or a caller's mapper. Each test gets
 * its own instance, so the constructor builds a fresh folder and database seeded with apple (3,
 * 0.5) and pear (NULL, 0.75), and Dispose removes both. The expectations pin down how missing
 * rows, NULL columns, unknown columns and unconvertible values turn into defaults rather than
 * errors.
 */
using SQLite;
using System;
using System.IO;
using Utils.Serialization;
using Xunit;

#pragma warning disable 0649

namespace SQLite.Tests
{
    /// <summary>
    /// Each test works on a new database file in a folder of its own, seeded with two rows.
    /// </summary>
    public sealed class SQLiteDatabaseTests : IDisposable
    {
        /// <summary>
        /// A random name per test instance keeps tests from sharing or clashing over a database
        /// file.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly SQLiteDatabase database;

        /// <summary>
        /// count is private with only a getter, so the tests that read Count show the mappers fill
        /// private fields.
        /// </summary>
        private class Item
        {
            public string name;
            private long count;
            public double price;

            public long Count
            {
                get { return this.count; }
            }
        }

        /// <summary>
        /// A struct checks that mapped values land in the returned elements themselves.
        /// </summary>
        private struct Pair
        {
            public string name;
            public long count;
        }

        /// <summary>
        /// Each field type differs from its column's: count is text for an integer column, name a
        /// number for a text column, price a decimal for a real column, and size a byte that 300
        /// overflows.
        /// </summary>
        private class Converted
        {
            public string count;
            public int name;
            public decimal price;
            public byte size;
        }

        /// <summary>
        /// Maps every column onto one field that refuses deserialization.
        /// </summary>
        private sealed class RefusingMapper : IObjectMapper, IObjectType, IObjectField
        {
            public Type FieldType
            {
                get { return typeof(string); }
            }

            /// <summary>
            /// Returning false here lets the tests check that a refused field is skipped, since
            /// SetValue throws if it is ever reached.
            /// </summary>
            public bool AllowDeserialize
            {
                get { return false; }
            }

            public IObjectType GetTypeMapper(Type type)
            {
                return this;
            }

            public IObjectField GetField(string name)
            {
                return this;
            }

            public bool SetValue(object obj, object value)
            {
                throw new InvalidOperationException("a refused field was set");
            }
        }

        public SQLiteDatabaseTests()
        {
            Directory.CreateDirectory(this.folder);
            this.database = new SQLiteDatabase(Path.Combine(this.folder, "test.db"), true);
            this.database.ExecuteNonQuery("CREATE TABLE item (name TEXT, count INTEGER, price REAL)");
            // pear's NULL count backs the tests on NULL columns.
            this.database.ExecuteNonQuery("INSERT INTO item VALUES ('apple', 3, 0.5), ('pear', NULL, 0.75)");
        }

        public void Dispose()
        {
            // The database is closed before the folder is deleted so its file is no longer held
            // open.
            this.database.Dispose();
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void OpenCreatesTheFileAndDisposeTwiceIsHarmless()
        {
            string path = Path.Combine(this.folder, "new.db");
            var database = new SQLiteDatabase(path, false);
            Assert.True(File.Exists(path));
            database.Dispose();
            // The second Dispose must not throw.
            database.Dispose();
        }

        [Fact]
        public void OpenReachesTheSameFileWithAndWithoutFileScheme()
        {
            string path = Path.Combine(this.folder, "same.db");
            using (var database = new SQLiteDatabase(path, true))
            {
                database.ExecuteNonQuery("CREATE TABLE t (x INTEGER)");
                database.ExecuteNonQuery("INSERT INTO t VALUES (1)");
            }
            using (var database = new SQLiteDatabase("file://" + path, true))
            {
                Assert.Equal(1, database.QueryScalar<int>("SELECT x FROM t"));
            }
        }

        [Theory]
        [InlineData(true, "persist")]
        [InlineData(false, "off")]
        public void OpenSetsTheJournalMode(bool persist, string journalMode)
        {
            using (var database = new SQLiteDatabase(Path.Combine(this.folder, "journal.db"), persist))
            {
                string mode;
                Assert.True(database.QuerySingle("PRAGMA journal_mode", out mode));
                Assert.Equal(journalMode, mode);
            }
        }

        [Fact]
        public void ExecuteNonQueryReturnsTheChangedRowCount()
        {
            Assert.Equal(1, this.database.ExecuteNonQuery("INSERT INTO item VALUES ('plum', 12, 0.2)"));
            // After the insert the table holds three rows, all updated; the delete then removes
            // apple and pear.
            Assert.Equal(3, this.database.ExecuteNonQuery("UPDATE item SET price = 1"));
            Assert.Equal(2, this.database.ExecuteNonQuery("DELETE FROM item WHERE name <> 'plum'"));
        }

        [Fact]
        public void QueryScalarReadsTheFirstValue()
        {
            Assert.Equal(2, this.database.QueryScalar<int>("SELECT COUNT(*) FROM item"));
            Assert.Equal(3L, this.database.QueryScalar<long>("SELECT count FROM item WHERE name = 'apple'"));
        }

        [Fact]
        public void QueryScalarGivesDefaultForNoRowNullOrUnconvertibleValue()
        {
            // Four routes to the default: no matching row, a NULL column, text that is not a
            // number, and 3000000000, which exceeds int's largest value 2147483647.
            Assert.Equal(0, this.database.QueryScalar<int>("SELECT count FROM item WHERE name = 'none'"));
            Assert.Equal(0, this.database.QueryScalar<int>("SELECT count FROM item WHERE name = 'pear'"));
            Assert.Equal(0, this.database.QueryScalar<int>("SELECT name FROM item WHERE name = 'apple'"));
            Assert.Equal(0, this.database.QueryScalar<int>("SELECT 3000000000"));
        }

        [Fact]
        public void QuerySingleFillsAnObjectFromTheRow()
        {
            Item item;
            Assert.True(this.database.QuerySingle("SELECT * FROM item WHERE name = 'apple'", out item));
            Assert.Equal("apple", item.name);
            Assert.Equal(3L, item.Count);
            Assert.Equal(0.5, item.price);
        }

        [Fact]
        public void QueryMultipleReadsEveryRow()
        {
            Item[] items = this.database.QueryMultiple<Item>("SELECT * FROM item ORDER BY name");
            Assert.Equal(new[] { "apple", "pear" }, Array.ConvertAll(items, i => i.name));
            Assert.Equal(new[] { 0.5, 0.75 }, Array.ConvertAll(items, i => i.price));
        }

        [Fact]
        public void AllFieldMapperFillsPublicAndPrivateFieldsOfClassesAndStructs()
        {
            Item item;
            // Only count is selected, so name stays null while the private count gets 3.
            Assert.True(this.database.QuerySingle("SELECT count FROM item WHERE name = 'apple'", ObjectMappers.AllFieldMapper, out item));
            Assert.Equal(3L, item.Count);
            // Ordered by name, index 0 is apple and index 1 is pear.
            Pair[] pairs = this.database.QueryMultiple<Pair>("SELECT name, count FROM item ORDER BY name", ObjectMappers.AllFieldMapper);
            Assert.Equal("pear", pairs[1].name);
            Assert.Equal(3L, pairs[0].count);
        }

        [Fact]
        public void RowsIntoObjectsSkipUnknownColumnsAndLeaveNullColumnsEmpty()
        {
            Item item;
            // A null mapper still maps rows; colour matches no field and is ignored, and pear's
            // NULL count leaves Count at 0.
            Assert.True(this.database.QuerySingle("SELECT NULL AS name, count, 1 AS colour FROM item WHERE name = 'pear'", null, out item));
            Assert.Null(item.name);
            Assert.Equal(0L, item.Count);
            // One row each for apple and pear, both with the constant 'x'.
            Item[] items = this.database.QueryMultiple<Item>("SELECT 'x' AS name FROM item", null);
            Assert.Equal(new[] { "x", "x" }, Array.ConvertAll(items, i => i.name));
        }

        [Fact]
        public void RowsIntoObjectsConvertValuesTheGetterRefuses()
        {
            Converted converted;
            Assert.True(this.database.QuerySingle("SELECT * FROM item WHERE name = 'apple'", out converted));
            Assert.Equal("3", converted.count);
            // "apple" cannot become an int, so name keeps 0, yet the query still succeeds.
            Assert.Equal(0, converted.name);
            Assert.Equal(0.5m, converted.price);
            Assert.True(this.database.QuerySingle("SELECT 300 AS size", out converted));
            // 300 does not fit a byte, so size stays 0 while QuerySingle still returns true.
            Assert.Equal(0, converted.size);
        }

        [Fact]
        public void RowsIntoObjectsUseTheCallersMapperAndSkipRefusedFields()
        {
            Item item;
            // RefusingMapper's SetValue would throw, so passing shows AllowDeserialize is checked
            // before each set.
            Assert.True(this.database.QuerySingle("SELECT * FROM item WHERE name = 'apple'", new RefusingMapper(), out item));
            Assert.Null(item.name);
            Assert.Null(this.database.QueryMultiple<Item>("SELECT * FROM item", new RefusingMapper())[0].name);
        }

        [Fact]
        public void NoRowGivesFalseWithDefaultAndAnEmptyArray()
        {
            Item item;
            Assert.False(this.database.QuerySingle("SELECT * FROM item WHERE name = 'none'", out item));
            // With no row, the out value is the type's default, null for a class.
            Assert.Null(item);
            int count;
            Assert.False(this.database.QuerySingle("SELECT count FROM item WHERE name = 'none'", out count));
            Assert.Empty(this.database.QueryMultiple<Item>("SELECT * FROM item WHERE name = 'none'"));
            Assert.Empty(this.database.QueryMultiple<long>("SELECT count FROM item WHERE name = 'none'"));
        }

        [Fact]
        public void RowsIntoPlainValuesConvertTheFirstColumnAndGiveDefaultForNull()
        {
            int number;
            // The text '42' converts to the int 42.
            Assert.True(this.database.QuerySingle("SELECT '42'", out number));
            Assert.Equal(42, number);
            string name;
            Assert.True(this.database.QuerySingle("SELECT count FROM item WHERE name = 'pear'", out name));
            Assert.Null(name);
            // Rows ordered apple then pear give the count 3 as "3" and the NULL as null.
            Assert.Equal(new[] { "3", null }, this.database.QueryMultiple<string>("SELECT count FROM item ORDER BY name"));
        }

        [Fact]
        public void VersionIsParsedFromVersionString()
        {
            // Version must equal the parse of VersionString.
            Assert.Equal(new Version(SQLiteVersion.VersionString), SQLiteVersion.Version);
        }
    }
}
