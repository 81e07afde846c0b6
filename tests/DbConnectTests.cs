/*
 * Runs each DbConnect call, in its sync and async forms, against the in-process test server that
 * Conn starts on a free port. Conn is static, so the server starts once per run. Its single
 * in-memory SQLite database is shared by every test, so tables made in one test persist, and each
 * test creates tables with its own names. The tests check results, changes to the caller's
 * parameters, and the logging and rethrowing of failures.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Mirinex;
using Xunit;

public class DbConnectTests
{
    static readonly string Conn = $"Server=127.0.0.1,{SqlServerStandIn.Start(0)};Encrypt=False;User ID=sa;Password=any";
    readonly DbConnect db = new();

    [Fact]
    public async Task Scalar()
    {
        // 40 + @n is expected as 42L, not 42, because the test server sends every integer as an
        // 8-byte value.
        Assert.Equal(42L, db.ExecuteScalar(Conn, CommandType.Text, "SELECT 40 + @n", new SqlParameter("@n", 2)));
        Assert.Equal("a", await db.ExecuteScalarAsync(Conn, CommandType.Text, "SELECT 'a'"));
    }

    [Fact]
    public async Task NonQuery()
    {
        db.ExecuteNonQuery(Conn, CommandType.Text, "CREATE TABLE nq (n INT)");
        await db.ExecuteNonQueryAsync(Conn, CommandType.Text, "INSERT INTO nq VALUES (@n)", new SqlParameter("@n", 7));
        Assert.Equal(7L, db.ExecuteScalar(Conn, CommandType.Text, "SELECT SUM(n) FROM nq"));
    }

    [Fact]
    public async Task DataSetHoldsOneTablePerSelect()
    {
        const string sql = "SELECT 1 AS a; SELECT 'x' AS b UNION SELECT 'y'";
        foreach (var ds in new[] { db.ExecuteDataset(Conn, CommandType.Text, sql), await db.ExecuteDatasetAsync(Conn, CommandType.Text, sql) })
        {
            Assert.Equal(2, ds.Tables.Count);
            Assert.Equal(1L, ds.Tables[0].Rows[0]["a"]);
            Assert.Equal("y", ds.Tables[1].Rows[1]["b"]);
        }
    }

    [Fact]
    public async Task ReaderReadsRowsBack()
    {
        db.ExecuteNonQuery(Conn, CommandType.Text, "CREATE TABLE rd (s TEXT); INSERT INTO rd VALUES ('p'), ('q')");
        foreach (var reader in new[] { db.ExecuteReader(Conn, CommandType.Text, "SELECT s FROM rd ORDER BY s"),
            await db.ExecuteReaderAsync(Conn, CommandType.Text, "SELECT s FROM rd ORDER BY s") })
            using (reader)
            {
                var rows = new List<string>();
                while (reader.Read()) rows.Add(reader.GetString(0));
                Assert.Equal(["p", "q"], rows);
            }
    }

    [Fact]
    public async Task ParametersAreNormalizedInPlace()
    {
        // Under the Buddhist calendar 2026 is year 2569. The "2026-..." strings expected below
        // show that dates are formatted without the current culture.
        System.Globalization.CultureInfo.CurrentCulture = new("th-TH"); // Buddhist calendar
        const string sql = "SELECT @none IS NULL, @day, @time";
        SqlParameter[] Pars() => [new("@none", null), new("@day", new DateOnly(2026, 3, 4)),
            new("@time", new DateTime(2026, 3, 4, 5, 6, 7).AddTicks(1234567))];
        var pars = Pars();
        var row = db.ExecuteDataset(Conn, CommandType.Text, sql, pars).Tables[0].Rows[0];
        // The DateTime carries 1234567 extra ticks, 0.1234567 s, yet the expected text ends in
        // .123, so fractions are kept to three places.
        Assert.Equal([1L, "2026-03-04", "2026-03-04 05:06:07.123"], row.ItemArray);
        // The caller's array is changed in place: null became DBNull and both dates became
        // strings. That is why the async call gets a fresh array from Pars().
        Assert.Equal([DBNull.Value, "2026-03-04", "2026-03-04 05:06:07.123"], pars.Select(p => p.Value));
        using var reader = await db.ExecuteReaderAsync(Conn, CommandType.Text, sql, Pars());
        reader.Read();
        Assert.Equal([1L, "2026-03-04", "2026-03-04 05:06:07.123"], new[] { reader[0], reader[1], reader[2] });
    }

    [Fact]
    public async Task FailureIsLoggedWithTheCommandAndRethrown()
    {
        var log = new StringWriter();
        Console.SetError(log);
        // Port 1 with a 2-second timeout makes the connection fail before any command runs. The
        // log must still hold the command text followed by each parameter as name=value.
        Assert.Throws<SqlException>(() => db.ExecuteNonQuery("Server=127.0.0.1,1;Encrypt=False;Connect Timeout=2",
            CommandType.Text, "DELETE FROM t WHERE id = @id", new SqlParameter("@id", 42)));
        Assert.Contains("DELETE FROM t WHERE id = @id @id=42", log.ToString());
        // The server's SQLite message reaches the caller inside a SqlException, and the failing
        // command is also logged, as checked below.
        var e = Assert.Throws<SqlException>(() => db.ExecuteDataset(Conn, CommandType.Text, "SELECT * FROM missing"));
        Assert.Contains("no such table: missing", e.Message);
        await Assert.ThrowsAsync<SqlException>(() => db.ExecuteReaderAsync(Conn, CommandType.Text, "SELECT * FROM gone"));
        Assert.Contains("SELECT * FROM missing", log.ToString());
        Assert.Contains("SELECT * FROM gone", log.ToString());
    }
}
