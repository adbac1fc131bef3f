namespace renvaTix.DataCollector.AgentManagement
{
	/// <summary>
	/// Marks a group of agents.
	/// </summary>
	public interface IAgentGroup
	{
	}
}
