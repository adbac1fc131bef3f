namespace renvaTix.DataCollector.AgentManagement
{
	/// <summary>
	/// Marks the object that deploys and manages agents.
	/// </summary>
	public interface IAgentManager
	{
	}
}
