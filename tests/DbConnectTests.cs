using System.Data;
using Microsoft.Data.SqlClient;
using Mirinex;
using Xunit;

public class DbConnectTests
{
    [Fact]
    public void FailureIsLoggedWithTheCommandAndRethrown()
    {
        var log = new StringWriter();
        Console.SetError(log);
        var db = new DbConnect();
        Assert.Throws<SqlException>(() => db.ExecuteNonQuery("Server=127.0.0.1,1;Encrypt=False;Connect Timeout=2",
            CommandType.Text, "DELETE FROM t WHERE id = @id", new SqlParameter("@id", 42)));
        Assert.Contains("DELETE FROM t WHERE id = @id @id=42", log.ToString());
    }
}
