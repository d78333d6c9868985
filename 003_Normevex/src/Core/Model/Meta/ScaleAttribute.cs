using System;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using Normevex.Core.Domain;
using Normevex.Core.Client.Helpers;

namespace Normevex.Core.Model.Meta
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ScaleAttribute : Attribute
    {
        /// <summary>
        /// A custom setpoint attribute for specifying a scale for a field.
        /// </summary>
        /// <param name="scaleGUID">The GUID of the scale to use.</param>
        public ScaleAttribute(string scaleGUID = "")
        {
            // The default empty string leaves ScaleId at Guid.Empty. A non-empty string that is
            // not a GUID makes the attribute constructor throw.
            if (scaleGUID != string.Empty)
                ScaleId = new Guid(scaleGUID);
            UseMetadata = false;
        }

        #region Properties
        public Guid ScaleId { get; set; }
        public bool UseMetadata { get; set; }

        /// <summary>
        /// Returns the scale defined by the guid ScaleId.
        /// </summary>
        private Scale Scale
        {
            get
            {
                return All.AllStores[Interfaces.Stores.Preferences].Single<Scale>(ScaleId);
            }
        }

        /// <summary>
        /// With UseMetadata the scale comes from the record's meta through IUserScaled; otherwise
        /// the fixed ScaleId is looked up in Preferences on every call.
        /// </summary>
        public Scale Resolve(Record record)
        {
            if (UseMetadata)
            {
                Scale value = null;
                bool setToactive = false;

                try
                {
                    // Active-record mode is switched on only when needed, so that Meta can be
                    // read, and it is switched off again only if this call turned it on.
                    if (!record.UseActiveRecord)
                    {
                        setToactive = true;
                        record.UseActiveRecord = true;
                    }

                    // Meta that does not implement IUserScaled gives null and logs an error.
                    if (record.Meta is IUserScaled)
                        value = All.AllStores[Interfaces.Stores.Preferences].Single<Scale>((record.Meta as IUserScaled).ScaleId);
                    else
                        Log.AtError(@"ScaleAttribute needs to be used with IUserScaled interface when using metadata");
                }
                finally
                {
                    // We will restore the value of the active recrod value so that it doesn't break GetValue calls
                    if (setToactive)
                        record.UseActiveRecord = false;
                }

                return value;
            }

            return Scale;
        }
        #endregion
    }
}
