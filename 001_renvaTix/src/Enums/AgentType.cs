/*
 * Kinds of agent; Unknown is value 0, the default of an unset field.
 */
namespace renvaTix.Enums
{
	public enum AgentType
	{
		Unknown,
		LegacyDataCollector,
		LegacyServerAgent,
		LegacySqlMon,
		ReplAgent,
		SqlCE,
		Embedded
	}
}
