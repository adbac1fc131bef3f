using System.Collections.Generic;

namespace renvaTix
{
	/// <summary>
	/// A named value handed to a new object.
	/// </summary>
	public class BaseProperty
	{
		private string m_sName;
		private object m_value;

		public BaseProperty(string sName, object value)
		{
			m_sName = sName;
			m_value = value;
		}

		public string Name
		{
			get { return m_sName; }
		}

		public object Value
		{
			get { return m_value; }
		}
	}

	/// <summary>
	/// Properties gathered by chained Add calls. Add returns a new collector, so Empty stays
	/// empty.
	/// </summary>
	public class BasePropertyCollector
	{
		private List<BaseProperty> m_properties = new List<BaseProperty>();

		public static BasePropertyCollector Empty
		{
			get { return new BasePropertyCollector(); }
		}

		public BasePropertyCollector Add(BaseProperty[] properties)
		{
			BasePropertyCollector collector = new BasePropertyCollector();
			collector.m_properties.AddRange(m_properties);
			collector.m_properties.AddRange(properties);
			return collector;
		}

		public BasePropertyCollector Add(string sName, object value)
		{
			return Add(new BaseProperty[] { new BaseProperty(sName, value) });
		}

		/// <summary>
		/// The value of the last property of that name, or the default when there is none.
		/// </summary>
		public T GetValue<T>(string sName, T defaultValue)
		{
			T value = defaultValue;
			foreach (BaseProperty property in m_properties)
				if (property.Name == sName)
					value = (T)property.Value;
			return value;
		}

		public BaseProperty[] ToArray()
		{
			return m_properties.ToArray();
		}
	}
}
