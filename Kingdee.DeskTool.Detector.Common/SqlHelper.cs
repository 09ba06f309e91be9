/*
 * Runs one SQL command per call, opening a new SqlConnection each time and returning a DataSet,
 * affected-row count, scalar or open reader; only ExecuteReader leaves the connection open for its
 * caller.
 */
using System.Data;
using System.Data.SqlClient;

namespace Kingdee.DeskTool.Detector.Common
{
    /// <summary>
    /// SQL Server访问帮助类。Each call opens its own connection.
    /// </summary>
    public class SqlHelper
    {
        /// <summary>
        /// Builds a command bound to the given connection with no parameters, so any values must
        /// already be in commandText.
        /// </summary>
        private static SqlCommand CreateCommand(SqlConnection connection, CommandType commandType, string commandText)
        {
            SqlCommand command = new SqlCommand(commandText, connection);
            command.CommandType = commandType;
            return command;
        }

        /// <summary>
        /// 执行并返回结果集，每个结果一张表
        /// </summary>
        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlDataAdapter adapter = new SqlDataAdapter(CreateCommand(connection, commandType, commandText)))
            {
                DataSet ds = new DataSet();
                // Fill opens the still-closed connection itself and closes it again; each result
                // set becomes one table, named Table, Table1 and so on.
                adapter.Fill(ds);
                return ds;
            }
        }

        /// <summary>
        /// 执行并返回影响的行数
        /// </summary>
        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // Statements that report no row count, such as DDL, return -1.
                return CreateCommand(connection, commandType, commandText).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 执行并返回第一行第一列
        /// </summary>
        public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // Returns null when there are no rows and DBNull.Value when the first cell is SQL
                // NULL.
                return CreateCommand(connection, commandType, commandText).ExecuteScalar();
            }
        }

        /// <summary>
        /// 执行并返回DataReader；关闭DataReader时连接随之关闭
        /// </summary>
        public static SqlDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText)
        {
            SqlConnection connection = new SqlConnection(connectionString);
            try
            {
                connection.Open();
                // CloseConnection ties the connection's life to the reader, so the caller must
                // close or dispose the reader to release it.
                return CreateCommand(connection, commandType, commandText).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                // The connection is closed here only on failure; the bare throw keeps the original
                // stack trace.
                connection.Close();
                throw;
            }
        }
    }
}
