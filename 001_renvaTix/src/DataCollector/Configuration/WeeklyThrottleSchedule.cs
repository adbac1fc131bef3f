namespace renvaTix.DataCollector.Configuration
{
	/// <summary>
	/// The hours of the week in which an agent's work is throttled; handed to and from the
	/// agent-control layer as it is.
	/// </summary>
	public class WeeklyThrottleSchedule
	{
	}
}
