using renvaTix.ADO;
using renvaTix.DataCollector.AgentManagement.Tables;

namespace renvaTix.DataCollector.AgentManagement
{
	/// <summary>
	/// A group of agents: its AgentGroups row, found by the id in its Uri.
	/// </summary>
	public class AgentGroup : InfrastructureDependentObject, IAgentGroup
	{
		private string m_sName;
		private string m_sDescription;

		public AgentGroup(ObjectFactory owningFactory, Uri uri)
			: base(owningFactory, uri)
		{
			using (AgentGroups groups = new AgentGroups())
			{
				groups.Criteria = AgentGroups.ColumnNames.AgentGroupID + " = @p0";
				groups.Query(int.Parse(uri.InstanceData));
				m_sName = groups.AgentGroupName;
				m_sDescription = groups.Description;
			}
		}

		public string Name
		{
			get { return m_sName; }
		}

		public string Description
		{
			set { m_sDescription = value; }
			get { return m_sDescription; }
		}

		/// <summary>
		/// Writes the description back to the group's row.
		/// </summary>
		public void Commit()
		{
			NNonQuery.Execute("UPDATE AgentGroups SET Description = @p0 WHERE AgentGroupID = @p1", m_sDescription, int.Parse(Id.InstanceData));
		}
	}
}
