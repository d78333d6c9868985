using System.Reflection;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// The version of the running program, as a major and minor revision.
    /// </summary>
    public class SoftwareVersion
    {
        /// <summary>
        /// Read from the version of the program's executable; with none (as under a test host) the
        /// version of this library is used.
        /// </summary>
        public FileRevision Value
        {
            get
            {
                var version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
                return new FileRevision { MajorRevision = version.Major, MinorRevision = version.Minor };
            }
        }
    }
}
