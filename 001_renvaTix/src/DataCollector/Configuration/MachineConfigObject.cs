using renvaTix.ADO;
using renvaTix.Enums;

namespace renvaTix.DataCollector.Configuration
{
	/// <summary>
	/// What was configured for a host, named by the instance data of its Uri: its platform and
	/// whether a replication agent may be deployed to it (None and false when the host has no
	/// Machines row).
	/// </summary>
	public class MachineConfigObject : InfrastructureDependentObject
	{
		private PlatformType m_platformId;
		private bool m_bReplAgentDeployable;

		public MachineConfigObject(ObjectFactory owningFactory, Uri uri)
			: base(owningFactory, uri)
		{
			using (NQuery machines = MachineObject.QueryMachine(uri.InstanceData))
			{
				m_platformId = (PlatformType)machines.GetInt("platform_id");
				m_bReplAgentDeployable = machines.GetBool("repl_agent_deployable");
			}
		}

		public PlatformType PlatformId
		{
			get { return m_platformId; }
		}

		public bool IsReplAgentDeployable
		{
			get { return m_bReplAgentDeployable; }
		}
	}
}
