using System;

namespace renvaTix
{
	/// <summary>
	/// Names one object of the infrastructure: the object's type and the data that tells it from
	/// the others of that type (a row id, a host name).
	/// </summary>
	public class Uri
	{
		private Type m_type;
		private string m_sInstanceData;

		public Uri(Type type, string sInstanceData)
		{
			m_type = type;
			m_sInstanceData = sInstanceData;
		}

		public Uri(Type type, int id)
			: this(type, id.ToString())
		{
		}

		public Type Type
		{
			get { return m_type; }
		}

		public string TypeName
		{
			get { return m_type.FullName; }
		}

		public string InstanceData
		{
			get { return m_sInstanceData; }
		}

		public override string ToString()
		{
			return TypeName + "/" + m_sInstanceData;
		}
	}
}
