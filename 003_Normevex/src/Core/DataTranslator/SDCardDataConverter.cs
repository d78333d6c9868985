/*
 * Client service that holds a removable-drive detector plus a reader and a writer supplied by the
 * caller; Start does nothing. The private save handler calls GetEntries on the reader, and it does
 * so only when both the reader and the writer are set.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Updates;
using System;

namespace Normevex.Core.DataTranslator
{
    #region SDCardDataConverter
    public class SDCardDataConverter : IClientService
    {
        private RemovableDriveDetector driveDetector;
        private IMediaReaderWriter reader;
        private IMediaReaderWriter writer;

        public SDCardDataConverter(RemovableDriveDetector driveDetector, IMediaReaderWriter crashFileReader, IMediaReaderWriter zipFileWriter)
        {
            this.driveDetector = driveDetector;
            reader = crashFileReader;
            writer = zipFileWriter;
        }

        public void Start()
        {
        }

        #region Command Definitions
        private void ExecuteSaveSdData(Guid owner, object commandParameter)
        {
            if (reader.IsNotNull() && writer.IsNotNull())
            {
                reader.GetEntries();
            }
        }
        #endregion Command Definitions
    }
    #endregion SDCardDataConverter
}
