/*
 * Platforms a machine may run; None (0) is also what a host without a Machines row reads as.
 */
namespace renvaTix.Enums
{
	public enum PlatformType
	{
		None,
		WindowsServer2003,
		WindowsServer2008,
		WindowsServer2003x64,
		WindowsServer2008x64
	}
}
