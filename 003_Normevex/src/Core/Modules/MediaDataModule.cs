/*
 * Registers a buffer service, a zip-file media reader/writer and a buffered CMS media source, all
 * singletons named by the media type passed in, so several instances of the module with different
 * names can share one container. All three use a single MediaFileTimeIdAdapter registered under
 * that same name, and the media source reads and writes through the zip media.
 */
using System;
using Autofac;
using Autofac.Integration.Wcf;
using Normevex.Core.DataTranslator;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;

namespace Normevex.Core.Modules
{
    public class MediaDataModule : Module
    {
        private readonly string mediaTypeName;
        private readonly bool isMemoryMediaType;

        public int DynamicDataCacheSize { get; set; }

        public int StaticDataCacheSize { get; set; }

        public MediaDataModule(bool isMemoryMediaType,  string mediaType)
        {
            mediaTypeName = mediaType;
            this.isMemoryMediaType = isMemoryMediaType;

            DynamicDataCacheSize = 128;
            StaticDataCacheSize = 256;
        }

        #region Module Overrides
        protected override void Load(ContainerBuilder builder)
        {
            BuildCrashBufferService(builder, isMemoryMediaType, mediaTypeName);
        }
        #endregion

        #region Private methods
        private void BuildCrashBufferService(ContainerBuilder builder, bool isMemoryMediaType, string mediaType)
        {
            builder.Register(c => new MediaFileTimeIdAdapter())
    .Named<IFileTimeHelper>(mediaType).SingleInstance();
            // Also registered as IClientService, as the media source below is, so each adds to the
            // IClientService set as well as filling its named slot.
            builder.Register(c => new BufferService(c.ResolveNamed<IFileTimeHelper>(mediaType), mediaType + " Buffer Service")).Named<IBufferService>(mediaType)
                .As<IClientService>().SingleInstance();
            builder.Register(c => new ZipFileMedia(isMemoryMediaType, mediaType + " ZipFile Media", c.ResolveNamed<IFileTimeHelper>(mediaType)) { ZipLevel = 1 })
                .Named<IMediaReaderWriter>(mediaType).SingleInstance();

            // Guid.NewGuid runs on first resolve, so the source gets a new id in each container;
            // the cache sizes (128 and 256 by default) are copied at that moment.
            builder.Register(c => new BufferedCMSMediaSource(Guid.NewGuid(), c.ResolveNamed<IMediaReaderWriter>(mediaType), mediaType + " CMS Media Source")
            {
                DynamicDataCacheSize = DynamicDataCacheSize,
                StaticDataCacheSize = StaticDataCacheSize
            }).Named<IBufferedDataRetrieval>(mediaType)
                .Named<IBufferedDataWriter>(mediaType)
                .Named<IBufferedDataWriterEvents>(mediaType).As<IClientService>().SingleInstance();
        }
        #endregion
    }
}
