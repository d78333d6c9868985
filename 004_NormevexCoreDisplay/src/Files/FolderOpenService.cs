/*
 * Opens a Database whose DatabaseName is a file path, choosing a handler by file extension. .cmsdb
 * and .cmssd files go to the inherited OpenFile with cmsFileDataService, and other extensions are
 * only logged at debug level. The result is false unless that call returns true, and exceptions
 * are logged instead of thrown.
 */
using System;
using System.IO;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Extensions;

namespace Normevex.CoreDisplay.Files
{
    public class FolderOpenService : ProviderCommitBase
    {
        public FolderOpenService(){}
        public FolderOpenService(IStore store, IStore eventStore, IBufferedDataRetrieval bufferedDataService, 
            IBufferService bufferService, IBufferedDataWriter bufferedDataWriter) : 
            base(store, eventStore, bufferedDataService, bufferService, bufferedDataWriter){}
        public override bool Open(Database source)
        {
            // Stays false for a missing file, an unhandled extension or a caught exception.
            bool retVal = false;
            try
            {
                var fileName = source.DatabaseName;
                // A missing file returns false with nothing logged.
                if (File.Exists(fileName))
                {
                    // Lowercasing makes the match case-insensitive, so "Data.CMSDB" gives
                    // ".cmsdb".
                    string ext = Path.GetExtension(fileName).ToLower();
                    switch (ext)
                    {
                        case ".cmsdb":
                        case ".cmssd":
                            retVal = OpenFile(cmsFileDataService, source);
                            break;
                        default:
                            Log.AtDebug(string.Format(@"Folder Open Service could not handle file type: {0}", ext));
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The message includes the source name, and the method still returns retVal.
                ex.Log(string.Format(@"Importing folder {0} failed", source.DatabaseName));
            }
            return retVal;
        }
    }
}
