using System;
using renvaTix.Enums;

namespace renvaTix.DataCollector.AgentManagement
{
	/// <summary>
	/// The id, host and type of an agent; the id is the instance data of the agent's Uri.
	/// </summary>
	public class AgentData
	{
		private int m_iId;
		private bool m_bValid;
		private string m_sHost;
		private AgentType m_type;

		public AgentData(Uri agentUri)
		{
			m_bValid = int.TryParse(agentUri.InstanceData, out m_iId);
		}

		public AgentData(int id, string host, int type)
		{
			m_iId = id;
			m_bValid = true;
			m_sHost = host;
			m_type = (AgentType)type;
		}

		public int ID
		{
			get { return m_iId; }
		}

		public string Host
		{
			get { return m_sHost; }
		}

		public AgentType Type
		{
			get { return m_type; }
		}

		public string UriInstanceData
		{
			get { return m_iId.ToString(); }
		}

		public void CheckValid()
		{
			if (!m_bValid)
				throw new ArgumentException("The agent Uri holds no agent id.");
		}
	}
}
