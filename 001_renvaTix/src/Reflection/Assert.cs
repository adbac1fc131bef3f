using System;

namespace renvaTix.Reflection
{
	/// <summary>
	/// Argument checks that throw the framework's argument exceptions.
	/// </summary>
	public class Assert
	{
		public static void NonNull(string sName, object value)
		{
			if (value == null)
				throw new ArgumentNullException(sName);
		}

		public static void NonEmpty(string sName, string value)
		{
			if (String.IsNullOrEmpty(value))
				throw new ArgumentException(sName + " may not be null or empty.", sName);
		}
	}
}
