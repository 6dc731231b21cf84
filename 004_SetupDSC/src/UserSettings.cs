/*
 * Describes a local account that the setup works with: its login data, its profile folder and the
 * installer to run for it. The constructor fixes the login and root folder, and only Installer can
 * change afterwards.
 */
using System.Security;
using System.Management.Automation;

namespace Setup_DSC
{
    class UserSettings
    {
        #region Protected member
        protected LoginData m_login;
        protected string m_installer;
        protected string m_rootFolder;
        #endregion
        #region Con-/Destructor
        public UserSettings(string username, string passwd)
        {
            m_login = new LoginData(username, passwd);
            // The path is built from the name, not looked up on the system, so "limited" becomes
            // C:\Users\limited.
            m_rootFolder = "C:\\Users\\" + username;
        }
        #endregion 
        #region Accessors
        public LoginData Login
        {
            get
            {
                return m_login;
            }
        }
        public string RootFolder
        {
            get
            {
                return m_rootFolder;
            }
        }
        /// <summary>
        /// This stays null unless it is set; Settings sets it through an object initializer.
        /// </summary>
        public string Installer
        {
            get
            {
                return m_installer;
            }
            set
            {
                m_installer = value;
            }
        }
        #endregion 
    }
}
