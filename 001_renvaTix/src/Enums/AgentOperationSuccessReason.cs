/*
 * Outcomes of an agent operation that count as success, including already-done cases.
 */
namespace renvaTix.Enums
{
	public enum AgentOperationSuccessReason
	{
		Success,
		AgentAlreadyInstalled,
		AgentAlreadyUninstalled
	}
}
