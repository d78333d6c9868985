namespace Normevex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using Domain;
    using Extensions;
    using Interfaces;
    using Model;

    /// <summary>
    /// Defines the <see cref="AvailableConfigChannels" />
    /// </summary>
    public class AvailableConfigChannels : ViewModel<Channel>
    {
        /// <summary>
        /// Defines the defaultChannelType.
        /// </summary>
        private readonly Guid defaultChannelType;

        /// <summary>
        /// Defines the emptyChannelStringId.
        /// </summary>
        private readonly string emptyChannelStringId;

        /// <summary>
        /// Initializes a new instance of the <see cref="AvailableConfigChannels"/> class.
        /// </summary>
        /// <param name="name">The name<see cref="string"/>.</param>
        /// <param name="store">The store<see cref="IStore"/>.</param>
        /// <param name="channelTypeId">The channelTypeId<see cref="Guid"/>.</param>
        /// <param name="emptyChannelId">The emptyChannelId<see cref="string"/>.</param>
        /// <param name="where">The where<see cref="Func{Channel, string, bool}"/>.</param>
        public AvailableConfigChannels(string name, IStore store, Guid channelTypeId, string emptyChannelId, Func<Channel, string, bool> where)
            : base(name, store, false, false, null, where)
        {
            this.EnableUpdates = true;
            this.EnableDeletes = true;
            // The empty entry gets this type id, so filters and bindings on TypeId still apply to
            // it.
            this.defaultChannelType = channelTypeId;
            this.emptyChannelStringId = emptyChannelId;
        }

        /// <summary>
        /// The QueryData.
        /// </summary>
        /// <returns>The <see cref="List{Record}"/>.</returns>
        protected override List<Record> QueryData()
        {
            // Like the asset list, this adds an entry with Guid.Empty at the end for "no channel";
            // unlike the asset list, Active is not set here.
            var channels = base.QueryData();

            channels.Add(new Channel()
            {
                Id = Guid.Empty,
                Name = this.emptyChannelStringId.Translate(),
                TypeId = this.defaultChannelType
            });

            return channels;
        }
    }
}
