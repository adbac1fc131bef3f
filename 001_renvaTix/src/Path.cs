namespace renvaTix
{
	/// <summary>
	/// A file system path that names are joined on to.
	/// </summary>
	public class Path
	{
		private string m_sPath;

		public Path(string sPath)
		{
			m_sPath = sPath;
		}

		public Path(Path path)
		{
			m_sPath = path.GetPath();
		}

		public string GetPath()
		{
			return m_sPath;
		}

		public void Append(string sName)
		{
			m_sPath = System.IO.Path.Combine(m_sPath, sName);
		}
	}
}
