/*
 * Holds an account's id, username, password and admin flag; id and username are set only by the
 * constructor, while password and admin flag can change later.
 */
namespace CALRIBEX.Abstraction
{
	public class User
	{
		private int m_Id;
		private string m_Username;
		private string m_Password;
		private bool m_IsAdmin;

		public int Id
		{
			get
			{
				return m_Id;
			}
		}
		public string Username
		{
			get
			{
				return m_Username;
			}
		}
		public string Password
		{
			get
			{
				return m_Password;
			}
			set
			{
				m_Password = value;
			}
		}
		public bool IsAdmin
		{
			get
			{
				return m_IsAdmin;
			}
			set
			{
				m_IsAdmin = value;
			}
		}

		public User(int id, string username, string password, bool isAdmin)
		{
			m_Id = id;
			m_Username = username;
			m_Password = password;
			m_IsAdmin = isAdmin;
		}
	}
}
