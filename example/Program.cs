// Puts a few rows into a new table through DbConnect and reads them back in each form it offers.
// Usage: dotnet run --project example -- "Server=127.0.0.1,14330;Encrypt=False;User ID=sa;Password=any"
using System.Data;
using Microsoft.Data.SqlClient;
using Mirinex;

// Bob's note is a null reference, yet the reader loop below prints NULL for it: DbConnect turns a
// null parameter value into DBNull before running, as the tests check, so the row stores a
// database null.
var conn = args[0];
using var db = new DbConnect();
db.ExecuteNonQuery(conn, CommandType.Text, "CREATE TABLE people (name TEXT, note TEXT, seen TEXT, born TEXT)");
foreach (var (name, note) in new[] { ("Ann", "first"), ("Bob", null), ("Cy", "last") })
    db.ExecuteNonQuery(conn, CommandType.Text, "INSERT INTO people VALUES (@name, @note, @seen, @born)",
        new SqlParameter("@name", name), new SqlParameter("@note", note),
        new SqlParameter("@seen", new DateTime(2026, 12, 18, 9, 30, 0)), new SqlParameter("@born", new DateOnly(1990, 5, 1)));
// COUNT(*) comes back as a boxed number and is printed as it is, with no cast.
Console.WriteLine($"count: {db.ExecuteScalar(conn, CommandType.Text, "SELECT COUNT(*) FROM people")}");
// Two SELECTs in one batch give two tables in the DataSet, one per statement, so the loop below
// prints two lines.
var ds = db.ExecuteDataset(conn, CommandType.Text, "SELECT name FROM people; SELECT MIN(born), MAX(seen) FROM people");
foreach (DataTable table in ds.Tables)
    Console.WriteLine($"{table.TableName}: {string.Join("; ", table.Rows.Cast<DataRow>().Select(row => string.Join(", ", row.ItemArray)))}");
using var reader = db.ExecuteReader(conn, CommandType.Text, "SELECT * FROM people");
while (reader.Read())
    Console.WriteLine($"{reader[0]} | {(reader.IsDBNull(1) ? "NULL" : reader[1])} | {reader[2]} | {reader[3]}");
