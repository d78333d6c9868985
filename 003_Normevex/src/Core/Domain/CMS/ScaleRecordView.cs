/*
 * Pairs a Scale with its Unit so a bound view can show the unit's display name. Resolve builds the
 * pair in one of two ways. With a scale id, it looks the scale up in the Preferences store and
 * copies the scale's unit. With only a unit id, it looks the unit up in the metadata store and
 * wraps it in a new Scale. DisplayName falls back to an empty string when no unit is set.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;
using Normevex.Core.Annotations;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using SubSonic.SqlGeneration.Schema;
using ProtoBuf;

namespace Normevex.Core.Domain.CMS
{
	[DataContract()]
	[ProtoContract(UseProtoMembersOnly=true, SkipConstructor=true)]
    public class ScaleRecordView : Record
    {
        /// <summary>
        /// The scale id takes priority, and unit_id is used only when scale_id is Guid.Empty.
        /// </summary>
        public static ScaleRecordView Resolve(Guid scale_id, Guid unit_id)
        {
            // The view is created with UseActiveRecord set to true before any lookup.
            var view = new ScaleRecordView() { UseActiveRecord = true };

            if (scale_id != Guid.Empty)
            {
                view.Scale = All.AllStores[Interfaces.Stores.Preferences].Single<Scale>(scale_id);
                
                // When the scale lookup returns null, the error is logged with both ids, and Unit
                // and Scale stay null instead of throwing.
                if(view.Scale.IsNotNull())
                    view.Unit = view.Scale.Unit;
                else
                    Log.AtError("NULL SCALE DETECTED ON ScaleRecordView: scale_id=" + scale_id + " unit_id=" + unit_id);                
            }
            else
            {
                // With no scale id, the new Scale exists only in memory and carries just the
                // looked-up unit.
                view.Unit = Model.Meta.Metadata.Store.Single<Unit>(unit_id);
                view.Scale = new Scale { Unit = view.Unit };
            }

            return view;
        }        
		
        private Scale scale;
        
        [ProtoMember(1)]
	    [RequiredProperty]
	    public Scale Scale
	    {
            get {return scale;}
            set {Set(ref scale, value, () => Scale);}
        }
        
        /// <summary>
        /// Unit is a plain auto-property, so unlike Scale its changes do not pass through Set.
        /// </summary>
        [ProtoMember(2)]
	    public Unit Unit {get;set;}

        [IgnoreDataMember] 
        [ProtoIgnore]
        [SubSonicIgnore]
        public override string DisplayName
        {
            get
            {                
                // Coalesce supplies String.Empty when Unit is null, such as after a failed scale
                // lookup.
                return Unit.Coalesce(u => u.DisplayName, String.Empty);
            }
        }
    }
}
