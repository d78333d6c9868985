/*
 * Stores report preferences for reciprocating runs as a record with two protobuf fields.
 * GetGlobalPreference reads the one stored in the Preferences store when that store is open, and
 * otherwise returns a new default instance.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using ProtoBuf;
using Normevex.Core.Interfaces;
using Normevex.Core.Client.Helpers;

namespace Normevex.Core.Domain.Reports
{
    [Serializable]
    [ProtoContract]
    public class RecipPreference : Record
    {
        /// <summary>
        /// Starts at 0 until the setter runs.
        /// </summary>
        private int numberOfRecipRevolutions;

        protected override IQueryableRecord GetQuery() => new RecordQuery<RecipPreference>(this);

        [DataMember]
        [ProtoMember(1)]
        public int NumberOfRecipRevolutions
        {
            get => numberOfRecipRevolutions;
            // Clamped to at least 1: setting 0 or -3 stores 1, while 5 stays 5.
            set => this.Set(ref numberOfRecipRevolutions, Math.Max(1, value));
        }

        private bool showDisplacedVolume;

        [DataMember]
        [ProtoMember(2)]
        public bool ShowDisplacedVolume
        {
            get => showDisplacedVolume;
            set => base.Set(ref showDisplacedVolume, value);
        }

        public static RecipPreference GetGlobalPreference()
        {
            RecipPreference preference = null;
            // Reads only when the store map exists, has a Preferences entry, and that store is
            // open.
            if (All.AllStores != null && All.AllStores.TryGetValue(Stores.Preferences, out var store) && store.IsOpen)
            {
                var pref =  new RecipPreference();
                // SingleOrDefault gives null when no preference is stored and throws when more
                // than one is.
                preference = store.All(pref).SingleOrDefault();
            }
            // Falls back to a fresh instance, so the method never returns null.
            return preference ?? new RecipPreference();  
        }
    }
}
