/*
 * Gives typed reads of the current Agents row over the base query; each getter converts its column
 * at the row the caller has reached. Past the last row or on NULL, the int getters give 0, the
 * strings null and is_purged false.
 */
using System;
using renvaTix.ADO;

namespace renvaTix.DataCollector.AgentManagement.Tables
{
	/// <summary>
	/// One row for each agent ever deployed; an undeployed agent stays, marked purged.
	/// </summary>
	public class Agents : NQuery
	{
		public class ColumnNames
		{
			public const string agents_id = "agents_id";
			public const string type = "type";
			public const string agents_machine = "agents_machine";
			public const string listen_port = "listen_port";
			public const string user_name = "user_name";
			public const string platform = "platform";
			public const string service_guid = "service_guid";
			public const string is_purged = "is_purged";
		}

		public Agents()
			: base("Agents")
		{
		}

		#region Fields

		public int agents_id
		{
			get { return GetInt(ColumnNames.agents_id); }
		}

		public int type
		{
			get { return GetInt(ColumnNames.type); }
		}

		public string agents_machine
		{
			get { return GetString(ColumnNames.agents_machine); }
		}

		public int listen_port
		{
			get { return GetInt(ColumnNames.listen_port); }
		}

		public string user_name
		{
			get { return GetString(ColumnNames.user_name); }
		}

		public int platform
		{
			get { return GetInt(ColumnNames.platform); }
		}

		public Guid service_guid
		{
			// A NULL column or a read past the last row passes null to the Guid constructor, which
			// throws instead of giving a default; a string not in a Guid format throws as well.
			get { return new Guid(GetString(ColumnNames.service_guid)); }
		}

		public bool is_purged
		{
			get { return GetBool(ColumnNames.is_purged); }
		}

		#endregion
	}
}
