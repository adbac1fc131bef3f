using renvaTix.ADO;
using renvaTix.Enums;

namespace renvaTix.DataCollector
{
	/// <summary>
	/// A host, named by the instance data of its Uri, with the platform found on it (its
	/// Machines row; None when the host has none).
	/// </summary>
	public class MachineObject : InfrastructureDependentObject
	{
		private PlatformType m_platformType = PlatformType.None;

		public MachineObject(ObjectFactory owningFactory, Uri uri)
			: base(owningFactory, uri)
		{
			using (NQuery machines = QueryMachine(uri.InstanceData))
				m_platformType = (PlatformType)machines.GetInt("platform_type");
		}

		/// <summary>
		/// The Machines row of the host; with none, its fields read as 0 and false.
		/// </summary>
		internal static NQuery QueryMachine(string sHost)
		{
			NQuery machines = new NQuery("Machines");
			machines.Criteria = "machine_name = @p0";
			machines.Query(sHost);
			return machines;
		}

		public PlatformType PlatformType
		{
			get { return m_platformType; }
		}
	}
}
