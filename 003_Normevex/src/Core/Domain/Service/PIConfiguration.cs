/*
 * Holds a serializable record naming a PI system and the PI AF database used on it. Each property
 * write goes through the inherited Set with its property's name, and GetQuery returns a
 * RecordQuery typed to this class over this instance.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using ProtoBuf;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Domain.Service
{
    [ProtoContract]
    public class PIConfiguration : Record
    {
        /// <summary>
        /// These fields have no initializer, so both getters return null, not an empty string,
        /// until assigned, and code reading them must allow for null.
        /// </summary>
        private string piAfDatabase;
        private string piSystemName;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<PIConfiguration>(this);
        }
        #region Member Variable Definitions
        #region Regular Field Declarations
        #endregion Regular Field Declarations

        #region Primary Key Fields
        #endregion Primary Key Fields

        #region Common Field Declarations
		/// PI system name
        [DataMember]
        [ProtoMember(1)]
        public string PISystemName
        {
            get { return piSystemName; }
            set { Set(ref piSystemName, value, nameof(PISystemName)); }
        }

        /// PI AF databse name
        [DataMember]
        [ProtoMember(2)]
        public string PIAFDatabase
        {
            get { return piAfDatabase; }
            set { Set(ref piAfDatabase, value, nameof(PIAFDatabase)); }
        }

        #endregion Common Field Declarations

        #region Extended Properties
        #endregion Extended Properties
        #region Gui Properties
        #endregion Gui Properties
        #endregion
    }
}
