using System.Collections.Generic;

namespace renvaTix.Collections.Generic
{
	/// <summary>
	/// An unordered set of items; adding an item already held leaves the set as it is.
	/// </summary>
	public class Set<T> : HashSet<T>
	{
	}
}
