/*
 * Runs the library from the command line. It prints the database and server named in the
 * configured connection string, then registers the agent-control delegates before the factory
 * hands out the agent manager. Next it creates a group and builds a deploy task for the host,
 * which a dispatcher sharing that factory runs. Finally it lists what the manager owns and the
 * access groups read for the access checker, and writes a snapshot to the folder.
 */
using System;
using renvaTix;
using renvaTix.ADO;
using renvaTix.DataCollector.AgentManagement;
using renvaTix.Enums;
using renvaTix.Infrastructure.AppSecurity;
using renvaTix.Infrastructure.ApplicationSnapshoting;
using renvaTix.Tasks;

namespace renvaTix.Example
{
	/// <summary>
	/// A caller of the library: deploys a server agent to a host, lists the agents, groups and
	/// access groups, and takes a snapshot.
	/// Usage: renvaTix.Example.exe host accessChecker snapshotFolder
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			// All three arguments are required; with fewer, indexing args throws
			// IndexOutOfRangeException before anything else runs.
			string sHost = args[0], sAccessChecker = args[1], sSnapshotFolder = args[2];
			string sConnectionString = AppConfig.GetConnectionString();
			Console.WriteLine("Database {0} on {1}", NDb.GetInitialCatalog(sConnectionString), NDb.GetDataSource(sConnectionString));

			// As the server's start-up does: the agent-control layer (here its stand-in).
			AgentManager.SetDelegates("Legacy", typeof(AgentControl.LegacyAgentControl));
			ObjectFactory factory = new ObjectFactory();
			AgentManager manager = (AgentManager)factory.GetObject(AgentManager.WellKnownUri);

			AgentGroup group = (AgentGroup)manager.CreateGroup("Example agents", "Agents deployed by the example");
			Console.WriteLine("Group {0}: {1}", group.Name, group.Description);

			Task task = manager.CreateDeployAgentTask("administrator", "example", 4000, AgentType.LegacyServerAgent, sHost, false);
			Console.WriteLine(task.Description);
			new Dispatcher(factory).Execute(task);
			Console.WriteLine(manager.IsAgentDeployedToHost(AgentType.LegacyServerAgent, sHost) ? "Deployed." : "Not deployed: see the trace.");

			Console.WriteLine("Agents and groups of the manager:");
			// The owned children are cleared and collected afresh on each call, and typeof(object)
			// matches every non-null child, so agents and groups both come back.
			foreach (object child in manager.GetOwnedChildrenOfType(typeof(object)))
			{
				// Anything that is not an Agent is taken to be an AgentGroup; a child of any other
				// type would make the cast in the else branch throw.
				Agent agent = child as Agent;
				if (agent != null)
					Console.WriteLine("  {0} on {1}, port {2}, service {3}{4}", agent.TypeDisplayName, agent.HostForAgent, agent.ListenPort, agent.ServiceGuid, agent.IsPurged ? " (purged)" : "");
				else
					Console.WriteLine("  group {0}: {1}", ((AgentGroup)child).Name, ((AgentGroup)child).Description);
			}

			Console.WriteLine("Access groups of {0}:", sAccessChecker);
			foreach (AccessGroup accessGroup in new AccessCheckDatabasePersistence(sAccessChecker).GetAccessGroups())
			{
				Console.WriteLine("  {0} ({1})", accessGroup.Name, accessGroup.Description);
				foreach (AccessGroupMember member in accessGroup.Members)
					Console.WriteLine("    member {0} ({1}, {2})", member.Name, member.Sidnameuse, member.SidString);
				// Permissions is checked for null, while Members is read without a check.
				if (accessGroup.Permissions != null)
					foreach (AccessGroupPermission permission in accessGroup.Permissions)
						Console.WriteLine("    permission {0}", permission.PermissionText);
			}

			new SnapshotDriver().TakeSnapshot(sSnapshotFolder);
		}
	}
}
