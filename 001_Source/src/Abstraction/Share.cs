/*
 * Holds one share record as plain in-memory state: the constructor sets all seven fields, and the
 * properties read them back, with Path and Synched settable only through the constructor.
 */
using System;
using CALRIBEX.DB;
using CALRIBEX.DB.Access;

namespace CALRIBEX.Abstraction
{
	/// <summary>
	/// Class to model a music share (directory)...
	/// </summary>
	public class Share
	{
		private int m_Id;
		private int m_ParentId;
		private string m_Name;
		private string m_Path;
		private int m_Priority;
		private DateTime m_Synched;
		private bool m_Enabled;

		#region Properties
		public int Id
		{
			get
			{
				return m_Id;
			}
			set
			{
				m_Id = value;
			}
		}

		/// <summary>
		/// A ParentId of 0 marks a top-level share; Files lists only enabled shares with this value
		/// at its root.
		/// </summary>
		public int ParentId
		{
			get
			{
				return m_ParentId;
			}
			set
			{
				m_ParentId = value;
			}
		}

		public string Name
		{
			get
			{
				return m_Name;
			}
			set
			{
				m_Name = value;
			}
		}

		/// <summary>
		/// Read-only after construction; Files uses this value as the directory path of a top-level
		/// share.
		/// </summary>
		public string Path
		{
			get
			{
				return m_Path;
			}
		}

		public int Priority
		{
			get
			{
				return m_Priority;
			}
			set
			{
				m_Priority = value;
			}
		}

		public DateTime Synched
		{
			get
			{
				return m_Synched;
			}
		}

		public bool Enabled
		{
			get
			{
				return m_Enabled;
			}
			set
			{
				m_Enabled = value;
			}
		}
		#endregion

		public Share(int id, int parentId, string name, string path, int priority, DateTime synched, bool enabled)
		{
			m_Id = id;
			m_ParentId = parentId;
			m_Name = name;
			m_Path = path;
			m_Priority = priority;
			m_Synched = synched;
			m_Enabled = enabled;
		}
	}
}
