/*
 * Registers the audit screens' view models with Autofac as container-wide singletons. A shared
 * summary item is registered first, then a file-based group of audit view models, then an AF group
 * only when CanUseAF is set. Each group tags its items with one name, and a layout view model for
 * that group resolves every item carrying that name into its Layouts list. Both layouts receive
 * the same persistent store and the same summary item, and each is exposed as IMenuProvider and
 * ViewModel.
 */
using Autofac;
using Normevex.Client.CMS.Services;
using Normevex.CoreDisplay.ViewModels.Audit;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.Modules
{
    public class AuditModule : Module
    {
        /// <summary>
        /// Read inside the layout lambdas at resolve time, so the value held when each layout is
        /// first resolved becomes its CanViewAudit.
        /// </summary>
        public bool IsAdministrator { get; set; }

        /// <summary>
        /// Read once when Load runs; changing it later does not add or remove the AF registrations.
        /// </summary>
        public bool CanUseAF { get; set; }

        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
                
            // Registered unnamed under its own type so both layouts resolve this one shared
            // instance.
            builder.Register<AuditViewModelSummaryItem>(c => new AuditViewModelSummaryItem(c.ResolveKeyed<IStore>(Stores.Persistant), "AuditSummary")).SingleInstance();

            // File items are registered unconditionally. When AF is enabled its layout is
            // registered later, so a single IMenuProvider or ViewModel resolve returns the AF
            // layout, while an IEnumerable resolve returns both.
            LoadFileAuditItems(builder);

            if (CanUseAF)
            {
                LoadAFAuditItems(builder);
            }
        }

        private void LoadAFAuditItems(ContainerBuilder builder)
        {
            // Each Named<ViewModel>("Audit") call replaces Autofac's default self service, so
            // these items resolve only through the "Audit" name, singly or as the collection the
            // layout gathers.
            builder.Register<AuditDataViewModelPerformanceTagItem>(c => new AuditDataViewModelPerformanceTagItem(c.ResolveKeyed<IStore>(Stores.Persistant), "AuditDataPerformance")).Named<Normevex.Core.Client.ViewModel>("Audit").SingleInstance();

            // The predicate returns true for every AuditDataItem.
            builder.Register<AuditDataViewModelTagItem>(c => new AuditDataViewModelTagItem(c.ResolveKeyed<IStore>(Stores.Persistant), "AuditDataTag", (AuditDataItem r) =>
                    {
                        return true;
                    }
                )).Named<Normevex.Core.Client.ViewModel>("Audit").SingleInstance();

            builder.Register<AuditDataViewModelTransientItem>(c => new AuditDataViewModelTransientItem(c.ResolveKeyed<IStore>(Stores.Persistant), c.Resolve<ITransientDetection>(), "AuditDataTransient")
                    {
                        EnableEditsAndUpdates = true
                    }
                ).Named<Normevex.Core.Client.ViewModel>("Audit").SingleInstance();
            // ResolveOptionalNamed gives null when no IAuditService is named "AF", so the item is
            // still constructed, just without a service.
            builder.Register<AuditDataViewModelWaveformItem>(c => new AuditDataViewModelWaveformItem(c.ResolveKeyed<IStore>(Stores.Persistant), c.ResolveOptionalNamed<IAuditService>("AF"), "AuditDataWaveform")
                    {
                        EnableEditsAndUpdates = true
                    }
                ).Named<Normevex.Core.Client.ViewModel>("Audit").SingleInstance();
            builder.Register<AuditDataViewModelSummaryItem>(c => new AuditDataViewModelSummaryItem(c.ResolveKeyed<IStore>(Stores.Persistant), "AuditDataSummary")).Named<Normevex.Core.Client.ViewModel>("Audit").SingleInstance();

            builder.Register<AuditViewModelEventData>(c => new AuditViewModelEventData(c.ResolveKeyed<IStore>(Stores.Persistant), "AuditEventData")).Named<Normevex.Core.Client.ViewModel>("Audit").SingleInstance();
            builder.Register<AuditViewModelTagItem>(c => new AuditViewModelTagItem(c.ResolveKeyed<IStore>(Stores.Persistant), "AuditStaticData")).Named<Normevex.Core.Client.ViewModel>("Audit").SingleInstance();
            builder.Register<AuditViewModelWaveformItem>(c => new AuditViewModelWaveformItem(c.ResolveKeyed<IStore>(Stores.Persistant), c.ResolveOptionalNamed<IAuditService>("AF"), "AuditWaveformData")
                    {
                        EnableEditsAndUpdates = true
                    }
                ).Named<Normevex.Core.Client.ViewModel>("Audit").SingleInstance();

            // Passes true where the file layout passes false. Being a singleton, it copies the
            // "Audit" collection into Layouts once, on first resolve. It is exposed by name "AF",
            // as IMenuProvider and as ViewModel, but not under its own type.
            builder.Register<AuditLayoutViewModel>(c => new AuditLayoutViewModel(c.ResolveKeyed<IStore>(Stores.Persistant), c.Resolve<AuditViewModelSummaryItem>(), true)
            {
                CanViewAudit = IsAdministrator,
                Layouts = new System.Collections.Generic.List<Core.Client.ViewModel>(c.ResolveNamed<System.Collections.Generic.IEnumerable<Core.Client.ViewModel>>("Audit"))
            }).Named<AuditLayoutViewModel>("AF").As<IMenuProvider>().As<Core.Client.ViewModel>().SingleInstance();
        }

        private void LoadFileAuditItems(ContainerBuilder builder)
        {
            // Same item types as the AF set, but these are separate registrations under
            // "FileAudit", so they are distinct singleton instances.
            builder.Register<AuditDataViewModelPerformanceTagItem>(c => new AuditDataViewModelPerformanceTagItem(c.ResolveKeyed<IStore>(Stores.Persistant), "AuditDataPerformance")).Named<Normevex.Core.Client.ViewModel>("FileAudit").SingleInstance();

            builder.Register<AuditDataViewModelTagItem>(c => new AuditDataViewModelTagItem(c.ResolveKeyed<IStore>(Stores.Persistant), "AuditDataTag", (AuditDataItem r) =>
                    {
                        return true;
                    }
                )).Named<Normevex.Core.Client.ViewModel>("FileAudit").SingleInstance();

            builder.Register<AuditDataViewModelTransientItem>(c => new AuditDataViewModelTransientItem(c.ResolveKeyed<IStore>(Stores.Persistant), c.Resolve<ITransientDetection>(), "AuditDataTransient")
                    {
                        EnableEditsAndUpdates = true
                    }
                ).Named<Normevex.Core.Client.ViewModel>("FileAudit").SingleInstance();
            // Uses the IAuditService named "File" instead of "AF"; a null service is passed if
            // none is registered.
            builder.Register<AuditDataViewModelWaveformItem>(c => new AuditDataViewModelWaveformItem(c.ResolveKeyed<IStore>(Stores.Persistant), c.ResolveOptionalNamed<IAuditService>("File"), "AuditDataWaveform")
                    {
                        EnableEditsAndUpdates = true
                    }
                ).Named<Normevex.Core.Client.ViewModel>("FileAudit").SingleInstance();
            builder.Register<AuditDataViewModelSummaryItem>(c => new AuditDataViewModelSummaryItem(c.ResolveKeyed<IStore>(Stores.Persistant), "AuditDataSummary")).Named<Normevex.Core.Client.ViewModel>("FileAudit").SingleInstance();

            builder.Register<AuditViewModelEventData>(c => new AuditViewModelEventData(c.ResolveKeyed<IStore>(Stores.Persistant), "AuditEventData")).Named<Normevex.Core.Client.ViewModel>("FileAudit").SingleInstance();
            builder.Register<AuditViewModelTagItem>(c => new AuditViewModelTagItem(c.ResolveKeyed<IStore>(Stores.Persistant), "AuditStaticData")).Named<Normevex.Core.Client.ViewModel>("FileAudit").SingleInstance();
            builder.Register<AuditViewModelWaveformItem>(c => new AuditViewModelWaveformItem(c.ResolveKeyed<IStore>(Stores.Persistant), c.ResolveOptionalNamed<IAuditService>("File"), "AuditWaveformData")
                    {
                        EnableEditsAndUpdates = true
                    }
                ).Named<Normevex.Core.Client.ViewModel>("FileAudit").SingleInstance();

            // Gathers only "FileAudit" items, passes false as the third argument, and is exposed
            // by name "File".
            builder.Register<AuditLayoutViewModel>(c => new AuditLayoutViewModel(c.ResolveKeyed<IStore>(Stores.Persistant), c.Resolve<AuditViewModelSummaryItem>(), false)
            {
                CanViewAudit = IsAdministrator,
                Layouts = new System.Collections.Generic.List<Core.Client.ViewModel>(c.ResolveNamed<System.Collections.Generic.IEnumerable<Core.Client.ViewModel>>("FileAudit"))
            }).Named<AuditLayoutViewModel>("File").As<IMenuProvider>().As<Core.Client.ViewModel>().SingleInstance();
        }
    }
}
