using MySqlConnector;

namespace renvaTix.ADO
{
	/// <summary>
	/// Loads a file written by DatabaseBackup into the database named in the connection string,
	/// replacing what is there.
	/// </summary>
	public class DatabaseRestore
	{
		private string m_sFilePath;
		private string m_sConnectionString;

		public DatabaseRestore(string sFilePath, string sConnectionString)
		{
			m_sFilePath = sFilePath;
			m_sConnectionString = sConnectionString;
		}

		public void Execute()
		{
			using (MySqlConnection connection = NDb.Open(m_sConnectionString))
			using (MySqlCommand command = connection.CreateCommand())
			using (MySqlBackup restore = new MySqlBackup(command))
			{
				restore.ImportFromFile(m_sFilePath);
			}
		}
	}
}
