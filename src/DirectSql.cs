using Microsoft.Data.SqlClient;

namespace Mirinex
{
    public static class DirectSql
    {
        /// <summary>
        /// The command text followed by each parameter's name and value, NULL for DBNull.
        /// </summary>
        public static string SqlCommandToString(SqlCommand comm)
        {
            var text = comm.CommandText;
            foreach (SqlParameter p in comm.Parameters)
                text += $" {p.ParameterName}={(p.Value is DBNull ? "NULL" : p.Value)}";
            return text;
        }
    }
}
