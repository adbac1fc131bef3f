using System.Reflection;
using renvaTix.ErrorHandling;
using renvaTix.Tasks;

namespace renvaTix.DataCollector.Tasks
{
	/// <summary>
	/// Calls a method of one object by name. The object is got from the factory when the task
	/// runs; the overload is chosen from the arguments as reflection's default binder does.
	/// </summary>
	public class BaseObjectTask : Task
	{
		private Uri m_objectId;
		private string m_sMethodName;
		private object[] m_args;
		private Uri m_ownerId;

		public BaseObjectTask(Uri objectId, string sMethodName, object[] args, string sDescription, Uri ownerId)
			: base(sDescription)
		{
			m_objectId = objectId;
			m_sMethodName = sMethodName;
			m_args = args;
			m_ownerId = ownerId;
		}

		public Uri OwnerId
		{
			get { return m_ownerId; }
		}

		public override void Execute(ObjectFactory factory)
		{
			object target = factory.GetObject(m_objectId);
			try
			{
				target.GetType().InvokeMember(m_sMethodName, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, target, m_args);
			}
			catch (TargetInvocationException ex)
			{
				throw InnerException.Of(ex);
			}
		}
	}
}
