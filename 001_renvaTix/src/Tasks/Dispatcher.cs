using System;

namespace renvaTix.Tasks
{
	/// <summary>
	/// Runs tasks against the objects of its factory, on the calling thread.
	/// </summary>
	public class Dispatcher
	{
		[ThreadStatic]
		private static int s_iExecutingTasks;

		private ObjectFactory m_factory;

		public Dispatcher(ObjectFactory factory)
		{
			m_factory = factory;
		}

		/// <summary>
		/// True while this thread runs a task.
		/// </summary>
		public static bool IsWithinExecutingTask
		{
			get { return s_iExecutingTasks > 0; }
		}

		public void Execute(Task task)
		{
			s_iExecutingTasks++;
			try
			{
				task.Execute(m_factory);
			}
			finally
			{
				s_iExecutingTasks--;
			}
		}
	}
}
