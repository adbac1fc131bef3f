using System.Collections.Generic;

namespace renvaTix
{
	/// <summary>
	/// Gathers the values of a format string in order. Append adds to this builder and returns
	/// it, so calls chain.
	/// </summary>
	public class Builder<T>
	{
		private List<object> m_values = new List<object>();

		public static Builder<T> NewBuilder
		{
			get { return new Builder<T>(); }
		}

		public Builder<T> Append(object value)
		{
			m_values.Add(value);
			return this;
		}

		public object[] ToArray()
		{
			return m_values.ToArray();
		}
	}
}
