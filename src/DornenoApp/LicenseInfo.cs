namespace Dorneno.DornenoApp
{
    /// <summary>
    /// What the licence of the program says.
    /// </summary>
    public class LicenseInfo
    {
        /// <summary>
        /// Creates the licence information.
        /// </summary>
        public LicenseInfo(string sCompanyName)
        {
            CompanyName = sCompanyName ?? string.Empty;
        }

        /// <summary>
        /// Name of the company the program is licensed to.
        /// </summary>
        public string CompanyName { get; private set; }
    }
}
