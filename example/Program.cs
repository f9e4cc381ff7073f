/*
 * Creates a fresh database file in the temp folder, creates and fills a fruit table, then reads it
 * back through each query form: a scalar row count, a single row into an object and into a string,
 * and every row into objects and into longs. The using block disposes the database before the
 * library version is printed.
 */
using SQLite;
using System;
using System.IO;

namespace Example
{
    /// <summary>
    /// Opens a database file, fills a table and reads it back as values and objects.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Its fields are private and only read here; the query methods fill them by matching
        /// column names to field names.
        /// </summary>
        private class Fruit
        {
            private string name = null;
            private int count = 0;
            private double price = 0;

            public override string ToString()
            {
                return string.Format("{0}: {1} at {2}", this.name, this.count, this.price);
            }
        }

        public static void Main()
        {
            // The file is deleted first so CREATE TABLE does not fail on a table left by an
            // earlier run; File.Delete does nothing when the file is absent.
            string path = Path.Combine(Path.GetTempPath(), "example.db");
            File.Delete(path);
            using (var database = new SQLiteDatabase(path, true))
            {
                database.ExecuteNonQuery("CREATE TABLE fruit (name TEXT, count INTEGER, price REAL)");
                int inserted = database.ExecuteNonQuery(
                    "INSERT INTO fruit VALUES ('apple', 3, 0.5), ('pear', 7, 0.75), ('plum', 12, 0.2)");
                Console.WriteLine("Inserted {0} rows into {1}", inserted, path);

                Console.WriteLine("QueryScalar<int>, row count: {0}", database.QueryScalar<int>("SELECT COUNT(*) FROM fruit"));

                Fruit first;
                // Ordered by name, the first row is apple, so this prints "apple: 3 at 0.5".
                if (database.QuerySingle("SELECT * FROM fruit ORDER BY name", out first))
                {
                    Console.WriteLine("QuerySingle<Fruit>: {0}", first);
                }

                string dearest;
                // Prices descend as pear 0.75, apple 0.5, plum 0.2, so the first row gives pear.
                database.QuerySingle("SELECT name FROM fruit ORDER BY price DESC", out dearest);
                Console.WriteLine("QuerySingle<string>, dearest: {0}", dearest);

                foreach (Fruit fruit in database.QueryMultiple<Fruit>("SELECT * FROM fruit"))
                {
                    Console.WriteLine("QueryMultiple<Fruit>: {0}", fruit);
                }
                Console.WriteLine("QueryMultiple<long>, counts: {0}",
                    string.Join(", ", database.QueryMultiple<long>("SELECT count FROM fruit")));
            }
            Console.WriteLine("SQLite library version {0}", SQLiteVersion.Version);
        }
    }
}
