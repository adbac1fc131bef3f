using System.Collections.Generic;
using renvaTix.ADO;

namespace renvaTix.DataCollector.AgentManagement.Tables
{
	/// <summary>
	/// Which group each grouped agent is in.
	/// </summary>
	public class LinkAgentGroupsAgents : NQuery
	{
		public class ColumnNames
		{
			public const string AgentGroupID = "AgentGroupID";
			public const string agents_id = "agents_id";
		}

		public LinkAgentGroupsAgents()
			: base("LinkAgentGroupsAgents")
		{
		}

		/// <summary>
		/// The agents, not purged, that are in no group.
		/// </summary>
		public List<AgentData> GetGrouplessAgents()
		{
			List<AgentData> agents = new List<AgentData>();
			using (Agents table = new Agents())
			{
				table.Criteria = "is_purged = 0 AND agents_id NOT IN (SELECT agents_id FROM LinkAgentGroupsAgents)";
				table.Query();
				for (; !table.IsEoF(); table.MoveNext())
					agents.Add(new AgentData(table.agents_id, table.agents_machine, table.type));
			}
			return agents;
		}

		public int AgentGroupID
		{
			get { return GetInt(ColumnNames.AgentGroupID); }
		}
	}
}
