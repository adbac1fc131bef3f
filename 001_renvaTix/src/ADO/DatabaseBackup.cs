using MySqlConnector;

namespace renvaTix.ADO
{
	/// <summary>
	/// Writes the whole database named in the connection string (tables, rows, views and
	/// procedures) to one file in a folder.
	/// </summary>
	public class DatabaseBackup
	{
		private string m_sFolder;
		private int m_nCommandTimeout;
		private string m_sFileName;
		private string m_sConnectionString;

		/// <summary>
		/// A negative command timeout keeps the client's default.
		/// </summary>
		public DatabaseBackup(string sFolder, int nCommandTimeout, string sFileName, string sConnectionString)
		{
			m_sFolder = sFolder;
			m_nCommandTimeout = nCommandTimeout;
			m_sFileName = sFileName;
			m_sConnectionString = sConnectionString;
		}

		public void Execute()
		{
			using (MySqlConnection connection = NDb.Open(m_sConnectionString))
			using (MySqlCommand command = connection.CreateCommand())
			using (MySqlBackup backup = new MySqlBackup(command))
			{
				if (m_nCommandTimeout >= 0)
					command.CommandTimeout = m_nCommandTimeout;
				backup.ExportToFile(System.IO.Path.Combine(m_sFolder, m_sFileName));
			}
		}
	}
}
