namespace Normevex.Client.CMS.Services
{
    using System.Reflection;

    using Core.Domain;

    /// <summary>
    /// Reads the revision of the running program from its assembly version.
    /// </summary>
    public class SoftwareVersion
    {
        #region Public Properties

        /// <summary>
        /// The major and minor revision of the executing program.
        /// </summary>
        public FileRevision Value
        {
            get
            {
                var version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
                return new FileRevision { MajorRevision = version.Major, MinorRevision = version.Minor };
            }
        }

        #endregion
    }
}
