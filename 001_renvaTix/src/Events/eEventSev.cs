namespace renvaTix.Events
{
	/// <summary>
	/// Severity of an event or manifest item.
	/// </summary>
	public enum eEventSev
	{
		Info,
		Warning,
		Error
	}
}
