using System.Data;
using MySqlConnector;

namespace renvaTix.ADO
{
	/// <summary>
	/// The application database. Connection strings are written with SQL Server's keys (Data
	/// Source, Initial Catalog, User ID), which the MariaDB client reads as well.
	/// </summary>
	public class NDb
	{
		public static string GetDataSource(string sConnectionString)
		{
			return new MySqlConnectionStringBuilder(sConnectionString).Server;
		}

		public static string GetInitialCatalog(string sConnectionString)
		{
			return new MySqlConnectionStringBuilder(sConnectionString).Database;
		}

		internal static MySqlConnection Open(string sConnectionString)
		{
			MySqlConnection connection = new MySqlConnection(sConnectionString);
			connection.Open();
			return connection;
		}

		/// <summary>
		/// A command on an open connection to the application database; the values are bound
		/// in order as @p0, @p1 ...
		/// </summary>
		internal static MySqlCommand Command(string sql, object[] values)
		{
			MySqlCommand command = new MySqlCommand(sql, Open(AppConfig.GetConnectionString()));
			for (int i = 0; i < values.Length; i++)
				command.Parameters.AddWithValue("@p" + i, values[i]);
			return command;
		}

		internal static DataTable Fill(string sql, object[] values)
		{
			DataTable rows = new DataTable();
			using (MySqlCommand command = Command(sql, values))
			using (command.Connection)
			using (MySqlDataAdapter adapter = new MySqlDataAdapter(command))
				adapter.Fill(rows);
			return rows;
		}
	}
}
