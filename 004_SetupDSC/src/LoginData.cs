/*
 * Holds a user name and password pair that the constructor sets once and that is read-only
 * afterwards; UserSettings builds one from its own constructor arguments.
 */
namespace Setup_DSC
{
    class LoginData
    {
        #region Protected member
        protected string m_Name;
        protected string m_Password;
        #endregion

        #region Con-/Destructor

        /// <summary>
        /// Both values are stored exactly as given, with no check for null or empty.
        /// </summary>
        public LoginData(string name, string pw)
        {
            m_Name = name;
            m_Password = pw;
        }

        #endregion

        #region Accessors

        public string Name
        {
            get
            {
                return m_Name;
            }
        }

        public string Password
        {
            get
            {
                return m_Password;
            }
        }

        #endregion
    }
}
