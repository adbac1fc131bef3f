using System;
using System.Reflection;

namespace renvaTix.ErrorHandling
{
	public class InnerException
	{
		/// <summary>
		/// The exception that the invoked method threw, inside the reflection wrapper.
		/// </summary>
		public static Exception Of(TargetInvocationException ex)
		{
			return ex.InnerException;
		}
	}
}
