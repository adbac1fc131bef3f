using System;

namespace renvaTix
{
	/// <summary>
	/// Makes the object that a Uri names, through the (ObjectFactory, Uri) constructor of the
	/// Uri's type; each call makes a new object, which reads its state as it is now.
	/// </summary>
	public class ObjectFactory
	{
		public object GetObject(Uri uri)
		{
			return Activator.CreateInstance(uri.Type, this, uri);
		}
	}
}
