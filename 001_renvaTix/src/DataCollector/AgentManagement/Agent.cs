/*
 * Loads one agent's state from the database. AgentData turns the Uri's instance data into the row
 * id. The Agents row supplies the host, type, port, user, platform, service GUID and purge flag,
 * and a LinkAgentGroupsAgents row supplies the group. The constructor and CollectProperties both
 * go through read, so a refresh rereads the same rows.
 */
using System;
using renvaTix.ADO;
using renvaTix.DataCollector.AgentManagement.Tables;
using renvaTix.Enums;

namespace renvaTix.DataCollector.AgentManagement
{
	/// <summary>
	/// A deployed agent: its Agents row, found by the id in its Uri.
	/// </summary>
	public class Agent : InfrastructureDependentObject, IAgent
	{
		#region Member Variables

		private string m_sHostForAgent;
		private AgentType m_agentType;
		private int m_iListenPort;
		private string m_sUserName;
		private PlatformType m_platform;
		private Guid m_serviceGuid;
		private bool m_bIsPurged;
		private Uri m_group;

		#endregion

		public Agent(ObjectFactory owningFactory, Uri uri)
			: base(owningFactory, uri)
		{
			read();
		}

		public override void CollectProperties()
		{
			read();
		}

		private void read()
		{
			// Instance data that is not an integer gives ID 0, since TryParse sets 0 when it
			// fails, and the query then looks for agents_id 0.
			AgentData data = new AgentData(Id);
			using (Agents table = new Agents())
			{
				table.Criteria = Agents.ColumnNames.agents_id + " = @p0";
				table.Query(data.ID);
				// With no row, the fields keep their values (type defaults on the first read) and
				// the group is not reread.
				if (table.IsEoF())
					return;
				m_sHostForAgent = table.agents_machine;
				// The stored integer is cast without a check, so a value outside AgentType stays
				// as a bare number.
				m_agentType = (AgentType)table.type;
				m_iListenPort = table.listen_port;
				m_sUserName = table.user_name;
				m_platform = (PlatformType)table.platform;
				m_serviceGuid = table.service_guid;
				m_bIsPurged = table.is_purged;
			}
			using (LinkAgentGroupsAgents link = new LinkAgentGroupsAgents())
			{
				link.Criteria = LinkAgentGroupsAgents.ColumnNames.agents_id + " = @p0";
				link.Query(data.ID);
				// Only the first link row counts; with none the agent has no group.
				m_group = link.IsEoF() ? null : new Uri(typeof(AgentGroup), link.AgentGroupID);
			}
		}

		#region Properties

		public string HostForAgent
		{
			get { return m_sHostForAgent; }
		}

		public AgentType AgentType
		{
			get { return m_agentType; }
		}

		public string TypeDisplayName
		{
			get { return AgentTypeToString(m_agentType); }
		}

		public int ListenPort
		{
			get { return m_iListenPort; }
		}

		public string UserName
		{
			get { return m_sUserName; }
		}

		public PlatformType Platform
		{
			get { return m_platform; }
		}

		public Guid ServiceGuid
		{
			get { return m_serviceGuid; }
		}

		public bool IsPurged
		{
			get { return m_bIsPurged; }
		}

		/// <summary>
		/// The Uri of the agent's group, or null when it is in none.
		/// </summary>
		public Uri Group
		{
			get { return m_group; }
		}

		#endregion

		public Builder<string> TypeHostParameters()
		{
			return Builder<string>.NewBuilder.Append(TypeDisplayName).Append(m_sHostForAgent);
		}

		public Builder<string> TypeHostPortParameters()
		{
			// The values come in order: display name, host, port, for example "server agent", the
			// host, 4000.
			return TypeHostParameters().Append(m_iListenPort);
		}

		/// <summary>
		/// Has the agent-control layer purge the agent, then marks its row purged.
		/// </summary>
		public void DeleteResource()
		{
			// The purge comes first; if it throws, the row and m_bIsPurged are left unpurged.
			AgentManager.LegacyPurgeAgent(m_agentType, m_sHostForAgent);
			NNonQuery.Execute("UPDATE Agents SET is_purged = 1 WHERE agents_id = @p0", new AgentData(Id).ID);
			m_bIsPurged = true;
		}
	}
}
