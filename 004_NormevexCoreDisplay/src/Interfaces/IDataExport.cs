/*
 * Writes data for the given root locations and time sources to a destination file.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IDataExport
    {
        void Export(IList<Location> roots, IList<ITimeService> timeSourceList, string destinationFile);
    }
}
