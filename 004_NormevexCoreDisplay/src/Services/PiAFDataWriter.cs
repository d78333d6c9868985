using System;
using System.Collections.Generic;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.Core.Interfaces;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using OSIsoft.AF.PI;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// This was not implemented originally because we already had the 
    /// code working for reading, so we figured writing was an extension 
    /// of it. However, writing back to PI definitely is not, so implementing this
    /// class was necessary to write back to AF/PI directly vs. going through 
    /// the CrashTranslator from CrashRecovery.
    /// </summary>
    public partial class PiAFDataWriter : IBufferedDataWriter, IClientService
    {
        private PiTagManager piTagManager;
        protected ITagResolver resolver;
        /// <summary>
        /// Holds PI points keyed by Guid for reuse across writes.
        /// </summary>
        protected IDictionary<Guid, PIPoint> piPointMap = new Dictionary<Guid, PIPoint>();

        #region Constructor
        public PiAFDataWriter(ITagResolver tagResolver, int codePage)
        {
            resolver = tagResolver;
            piTagManager = new PiTagManager(codePage);
        }
        #endregion

        #region IBufferedDataWriter

        public string DatabaseName
        {
            // Always empty for this writer.
            get { return String.Empty; }
        }
        #endregion
    }
}
