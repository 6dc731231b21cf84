/*
 * Holds the management website's settings: HTTP and HTTPS ports, site name, and physical,
 * temporary and configuration paths, plus a constant subject name.
 * Settings.InitializeWebsiteSettings creates the instance and sets every property. Until then the
 * fields keep 80, 443 and empty strings. No setter validates its value, so a port outside 0–65535
 * or an empty path is stored unchanged.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.ServiceProcess;

namespace Setup_DSC
{
    class Website
    {
        #region Constants
        /// <summary>
        /// Because this is a const, its value is copied into any code that uses it when that code
        /// is compiled.
        /// </summary>
        public const string SubjectName = "Ixdalin DivarIP";
        #endregion

        #region Protected Members
       
        /// <summary>
        /// These defaults last only until Settings assigns 62094 and 44312.
        /// </summary>
        protected int m_httpPort = 80;
        protected int m_httpsPort = 443;
        protected string m_name = "";
        protected string m_physicalPath = "";
        protected string m_tempPath = "";
        protected string m_configPath = "";

        #endregion
        #region Con-/Destructor
        public Website()
        {
        }
        #endregion

        #region Accessors

        public int HttpPort
        {
            get
            {
                return m_httpPort;
            }
            set
            {
                m_httpPort = value;
            }
        }

        public int HttpsPort
        {
            get
            {
                return m_httpsPort;
            }
            set
            {
                // Settings.SetAutostartOnce reads this port to build the URL opened at logon, so
                // setting it after that call doesn't change the registered URL.
                m_httpsPort = value;
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }

        public string PhysicalPath
        {
            get
            {
                return m_physicalPath;
            }
            set
            {
                m_physicalPath = value;
            }
        }

        public string TempPath
        {
            get
            {
                return m_tempPath;
            }
            set
            {
                m_tempPath = value;
            }
        }
        public string ConfigPath
        {
            get
            {
                return m_configPath;
            }
            set
            {
                m_configPath = value;
            }
        }
        #endregion

    }
}
