/*
 * Opens a data source by treating its database name as a file path and dispatching on the file
 * extension. Open returns true only when the file exists, has the .cmsdb or .cmssd extension, and
 * OpenFile reports success through CmsFileDataService. It returns false for a missing file, for
 * any other extension (which is logged at debug level), or when an exception is caught and logged.
 */
using System;
using System.IO;
using Normevex.Core;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Services;

namespace Normevex.Client.CMS.Services.Files
{
    public class FolderOpenService: ProviderCommitBase
    {
        public FolderOpenService() { }
        public FolderOpenService(IStore store, IStore eventStore, IBufferedDataRetrieval bufferedDataService, IBufferService bufferService, IBufferedDataWriter bufferedDataWriter) : base(store, eventStore, bufferedDataService, bufferService, bufferedDataWriter) { }

        public override bool Open(Database source)
        {
            var opened = false;
            try
            {

                var fileName = source.DatabaseName;

                if (!File.Exists(fileName))
                {
                    return false;
                }

                // Lowercasing makes the extension match case-insensitive, so ".CMSDB" also opens.
                var extension = Path.GetExtension(fileName).ToLower();
                switch (extension)
                {
                    case ".cmsdb":
                    case ".cmssd":
                        opened = OpenFile(CmsFileDataService, source);
                        break;
                    default:
                        Log.AtDebug("Folder Open Service could not handle file type: " + extension);
                        break;
                }
            }
            catch (Exception ex)
            {
                ex.Log("Importing folder " + source.DatabaseName + " failed" );
            }

            return opened;
        }
    }
}
