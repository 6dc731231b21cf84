namespace Setup_DSC
{
    /// <summary>
    /// The setup program's start: initialises the settings, registers the initial package source
    /// and sets the one-time autostart.
    /// </summary>
    class Program : Settings
    {
        static void Main(string[] args)
        {
            InitializeWebsiteSettings();
            InitializeLimitedSettings();
            s_initialPackageSource.Register();
            SetAutostartOnce();
        }
    }
}
