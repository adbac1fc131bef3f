/*
 * Reads AgentGroups rows through the base query, with typed getters for the current row, and adds
 * new groups. Past the last row, ID gives 0 and the strings give null.
 */
using System;
using MySqlConnector;
using renvaTix.ADO;

namespace renvaTix.DataCollector.AgentManagement.Tables
{
	public class AgentGroups : NQuery
	{
		public class ColumnNames
		{
			public const string AgentGroupID = "AgentGroupID";
			public const string AgentGroupName = "AgentGroupName";
			public const string Description = "Description";
		}

		public AgentGroups()
			: base("AgentGroups")
		{
		}

		/// <summary>
		/// Adds a group and returns its new id.
		/// </summary>
		public int Create(string sName, string sDescription)
		{
			// Both statements run in one command on one connection, because LAST_INSERT_ID is kept
			// per connection; the scalar is the new id, converted to int.
			using (MySqlCommand command = NDb.Command("INSERT INTO AgentGroups (AgentGroupName, Description) VALUES (@p0, @p1); SELECT LAST_INSERT_ID()", new object[] { sName, sDescription }))
			using (command.Connection)
				return Convert.ToInt32(command.ExecuteScalar());
		}

		#region Fields

		public int ID
		{
			get { return GetInt(ColumnNames.AgentGroupID); }
		}

		public string AgentGroupName
		{
			get { return GetString(ColumnNames.AgentGroupName); }
		}

		public string Description
		{
			get { return GetString(ColumnNames.Description); }
		}

		#endregion
	}
}
