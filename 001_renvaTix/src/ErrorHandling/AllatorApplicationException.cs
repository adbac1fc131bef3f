using System;

namespace renvaTix.ErrorHandling
{
	/// <summary>
	/// Base of the application's own errors.
	/// </summary>
	public class AllatorApplicationException : ApplicationException
	{
		public AllatorApplicationException(string message)
			: base(message)
		{
		}

		public AllatorApplicationException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}
