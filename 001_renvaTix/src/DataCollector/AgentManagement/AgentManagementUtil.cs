using System;
using renvaTix.ADO;
using renvaTix.Enums;
using renvaTix.Infrastructure.Manifest;

namespace renvaTix.DataCollector.AgentManagement
{
	/// <summary>
	/// The credential vault (the VaultedCredentials table, one password for each user name) and
	/// the details of failures as the journal shows them.
	/// </summary>
	internal class AgentManagementUtil
	{
		/// <summary>
		/// The password that the operation is to use: with vaultCredentials the one given is
		/// vaulted for vaultUserName; with none given the one vaulted for userName.
		/// </summary>
		public static string ConfigureCredentials(ObjectFactory factory, OperationJournal journal, string userName, string password,
			string vaultUserName, AgentType agentType, string host, int port, bool vaultCredentials)
		{
			if (vaultCredentials)
				NNonQuery.Execute("REPLACE INTO VaultedCredentials (user_name, password) VALUES (@p0, @p1)", vaultUserName, password);
			if (password == null)
				return GetVaultedPasswordFor(factory, userName, journal);
			return password;
		}

		/// <summary>
		/// The password vaulted for the user, or null when there is none.
		/// </summary>
		public static string GetVaultedPasswordFor(ObjectFactory factory, string userName, OperationJournal journal)
		{
			using (NQuery vault = new NQuery("VaultedCredentials"))
			{
				vault.Criteria = "user_name = @p0";
				vault.Query(userName);
				return vault.GetString("password");
			}
		}

		public static string GetExceptionDetails(Exception e)
		{
			return String.Format("{0} ({1})", e.Message, e.GetType().Name);
		}
	}
}
