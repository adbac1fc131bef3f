/*
 * Holds constant uids, one for each journal event of agent management: started, succeeded and
 * failed for deploy, undeploy, upgrade and check health, plus AlreadyInstalled and
 * AlreadyUninstalled. Each uid begins with AgentManagement., the same prefix as the operation
 * names that ManagementOperationSpec makes.
 */
namespace renvaTix.DataCollector.AgentManagement
{
	/// <summary>
	/// Uids of the journal items of agent management; their formats are in the journal's
	/// OperationItems.txt.
	/// </summary>
	internal class AgentManagementOperationItems
	{
		/// <summary>
		/// Changing a value breaks its link to the format kept under that uid in
		/// OperationItems.txt.
		/// </summary>
		public const string DeployStarted = "AgentManagement.DeployStarted";
		public const string DeploySucceeded = "AgentManagement.DeploySucceeded";
		public const string DeployFailed = "AgentManagement.DeployFailed";
		public const string AlreadyInstalled = "AgentManagement.AlreadyInstalled";
		public const string UndeployStarted = "AgentManagement.UndeployStarted";
		public const string UndeploySucceeded = "AgentManagement.UndeploySucceeded";
		public const string UndeployFailed = "AgentManagement.UndeployFailed";
		public const string AlreadyUninstalled = "AgentManagement.AlreadyUninstalled";
		public const string UpgradeStarted = "AgentManagement.UpgradeStarted";
		public const string UpgradeSucceeded = "AgentManagement.UpgradeSucceeded";
		public const string UpgradeFailed = "AgentManagement.UpgradeFailed";
		public const string CheckHealthStarted = "AgentManagement.CheckHealthStarted";
		public const string CheckHealthSucceeded = "AgentManagement.CheckHealthSucceeded";
		public const string CheckHealthFailed = "AgentManagement.CheckHealthFailed";
	}
}
