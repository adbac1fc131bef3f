using MySqlConnector;

namespace renvaTix.ADO
{
	public class NNonQuery
	{
		/// <summary>
		/// Runs a statement on the application database; the values are bound in order as @p0,
		/// @p1 ... Returns the number of rows changed.
		/// </summary>
		public static int Execute(string sql, params object[] values)
		{
			using (MySqlCommand command = NDb.Command(sql, values))
			using (command.Connection)
				return command.ExecuteNonQuery();
		}
	}
}
