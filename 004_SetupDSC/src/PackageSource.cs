/*
 * Wraps one package source (its name, provider and location) and registers it with PowerShell
 * package management. Register runs the Register-PackageSource cmdlet in a new PowerShell instance
 * and reports whether it succeeded. Settings creates one static instance at type initialization.
 * No shown code changes the fields after the constructor, so Register always uses the
 * constructor's values.
 */
using System.Management.Automation.Runspaces;
using System.Management.Automation;


namespace Setup_DSC
{
    class PackageSource
    {
        #region Protected member
        protected string m_name = string.Empty;
        protected string m_providerName = string.Empty;
        protected string m_location = string.Empty;
        #endregion
        #region Cons-/Destructor
        public PackageSource(string name, string providerName, string location)
        {
            m_name = name;
            m_providerName = providerName;
            m_location = location;
        }
        #endregion
        #region Public methods
        /// <summary>
        /// Registers the package source via PowerShell
        /// </summary>
        public bool Register()
        {
            bool isReg = false;

            using (PowerShell ps = PowerShell.Create())
            {
                // The instance is new, so its command list is already empty; clearing it first
                // makes the single-command pipeline explicit.
                ps.Commands.Clear();

                Command registerPackageRawCmd = new Command("Register-PackageSource");
                registerPackageRawCmd.Parameters.Add("Name", m_name);
                registerPackageRawCmd.Parameters.Add("ProviderName", m_providerName);
                registerPackageRawCmd.Parameters.Add("Location", m_location);

                ps.Commands.AddCommand(registerPackageRawCmd);
                // Terminating failures, such as the cmdlet not being found, throw out of Register
                // instead of returning false. Any returned objects are discarded.
                ps.Invoke();

                // Non-terminating errors don't throw, so success here means only that nothing was
                // written to the error stream.
                isReg = !ps.HadErrors;
            }
            return isReg;
        }
        #endregion
        #region Accessors
        public string Name
        {
            get
            {
                return m_name;
            }
        }
        public string ProviderName
        {
            get
            {
                return m_providerName;
            }
        }

        public string Location
        {
            get
            {
                return m_location;
            }
        }
        #endregion
    }
}
