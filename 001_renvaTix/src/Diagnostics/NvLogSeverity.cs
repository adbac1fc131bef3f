namespace renvaTix.Diagnostics
{
	/// <summary>
	/// Severity names used as the category of trace lines.
	/// </summary>
	public enum NvLogSeverity
	{
		Info,
		Error,
		Critical
	}
}
