namespace renvaTix.Tasks
{
	/// <summary>
	/// A piece of work that the Dispatcher runs against the objects of a factory.
	/// </summary>
	public abstract class Task
	{
		private string m_sDescription;

		protected Task(string sDescription)
		{
			m_sDescription = sDescription;
		}

		public string Description
		{
			get { return m_sDescription; }
		}

		public abstract void Execute(ObjectFactory factory);
	}
}
