/*
 * Describes a kind of module for storage and transfer: name, description, BNC support flag, a
 * minimum and maximum slot position, a view name and three OS version numbers. Every property
 * setter passes the new value and the property name to the inherited Set. Each property is marked
 * for both DataContract and protobuf serialization. Static helpers decide whether a module or
 * module information belongs to a functional safety type by comparing its TypeId with two
 * configured ids.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;


using Normevex.Core.Interfaces;
using Normevex.Core.Model;


using ProtoBuf;

namespace Normevex.Core.Domain
{
    [DataContract]
    [ProtoContract]
    public class ModuleType : Record, INamed, IDescribed
    {
        #region Overrides

        /// <summary>
        /// Gives the base Record a query typed to ModuleType and bound to this instance.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<ModuleType>(this);
        }
        #endregion
        /// <summary>
        /// Text that a newly constructed instance holds until Name or Description is assigned.
        /// </summary>
        private string name = "Module Type";
        private string description = "Module Type Descriptive Name";
        private bool bncSupported;
        private float maximumSlotPosition;
        private float minimumSlotPosition;
        private string viewName = string.Empty;
        private int osMajorRevision;
        private int osMinorRevision;
        private int osBuildNumber;

        /// <summary>
        /// The ProtoMember numbers 1 to 9 are the protobuf field tags, so changing or reusing one
        /// would stop earlier serialized data from mapping to the right property.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value, "Name"); }
        }

        [DataMember]
        [ProtoMember(2)]
        public string Description
        {
            get { return description; }
            set { Set(ref description, value, "Description"); }
        }

        [DataMember]
        [ProtoMember(3)]
        public bool BNCSupported
        {
            get { return bncSupported; }
            set { Set(ref bncSupported, value, "BNCSupported"); }
        }

        [DataMember]
        [ProtoMember(4)]
        public float MaximumSlotPosition
        {
            get { return maximumSlotPosition; }
            set { Set(ref maximumSlotPosition, value, "MaximumSlotPosition"); }
        }

        [DataMember]
        [ProtoMember(5)]
        public float MinimumSlotPosition
        {
            get { return minimumSlotPosition; }
            set { Set(ref minimumSlotPosition, value, "MinimumSlotPosition"); }
        }

        [DataMember]
        [ProtoMember(6)]
        public string ViewName 
        {
            get { return viewName; }
            set { Set(ref viewName, value, "ViewName"); }
        }

        /// <summary>
        /// The major, minor and build numbers are stored as separate integers, each with its own
        /// tag.
        /// </summary>
        [DataMember]
        [ProtoMember(7)]
        public int OSMajorRevision
        {
            get { return osMajorRevision; }
            set { Set(ref osMajorRevision, value, "OSMajorRevision"); }
        }
        [DataMember]
        [ProtoMember(8)]
        public int OSMinorRevision
        {
            get { return osMinorRevision; }
            set { Set(ref osMinorRevision, value, "OSMinorRevision"); }
        }
        [DataMember]
        [ProtoMember(9)]
        public int OSBuildNumber
        {
            get { return osBuildNumber; }
            set { Set(ref osBuildNumber, value, "OSBuildNumber"); }
        }

        #region ModuleType Helpers
        /// <summary>
        /// Returns false for null; otherwise returns true only when the TypeId matches one of the
        /// two functional safety type ids.
        /// </summary>
        public static bool IsFunctionalSafetyModuleInformation(ModuleInformation moduleInfo)
        {
            bool isFuncSaf = false;

            if (moduleInfo != null && IsFunctionalSafetyModuleType(moduleInfo.TypeId))
                isFuncSaf = true;

            return isFuncSaf;
        }
        /// <summary>
        /// Applies the same test as for module information, but to a Module's TypeId.
        /// </summary>
        public static bool IsFunctionalSafetyModule(Module module)
        {
            bool isFuncSaf = false;

            if (module != null && IsFunctionalSafetyModuleType(module.TypeId))
                isFuncSaf = true;

            return isFuncSaf;
        }

        /// <summary>
        /// This is an exact Guid match against two constants, so any other TypeId counts as not
        /// functional safety.
        /// </summary>
        private static bool IsFunctionalSafetyModuleType(Guid typeId)
        {
            return (typeId == ConfigurationRetrieve.UMM_FUNCTIONAL_SAFETY_TYPE_ID || typeId == ConfigurationRetrieve.TMM_FUNCTIONAL_SAFETY_TYPE_ID);
        }
        #endregion
    }
}
