/*
 * The three operations an agent can undergo: deployment, undeployment and upgrade.
 */
namespace renvaTix.Enums
{
	public enum AgentOperation
	{
		Deployment,
		Undeployment,
		Upgrade
	}
}
