/*
 * Exposes an agent's Uri; Agent meets it through its inherited Id.
 */
namespace renvaTix.DataCollector.AgentManagement
{
	public interface IAgent
	{
		Uri Id { get; }
	}
}
