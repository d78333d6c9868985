/*
 * Autofac module that registers the preference store and a revision migrator that works on it. The
 * store gets one sample instance of each listed record type plus the preference file name. The
 * migrator is built over that same keyed store, with backup paths, all registered migration rules
 * and the major and minor numbers given to the constructor.
 */
using System.Collections.Generic;
using System.IO;
using Autofac;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Reports;
using Normevex.Core.Interfaces;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Channel = Normevex.Core.Domain.Channel;
using Database = Normevex.Core.Domain.CMS.Database;
using Location = Normevex.Core.Domain.CMS.Location;
using Measurement = Normevex.Core.Domain.Measurement;
using Plot = Normevex.Core.Domain.CMS.Plot;
using Transducer = Normevex.Core.Domain.Transducer;
using Template = Normevex.Core.Domain.Template;
using TransducerType = Normevex.Core.Domain.TransducerType;
using Container = Normevex.Core.Domain.CMS.Container;
using Trace = Normevex.Core.Domain.CMS.Trace;
using RemoteRackConnection = Setpoint.Core.Domain.RemoteRackConnection;

namespace Normevex.Core.Model
{
    public class PreferenceModule : Autofac.Module
    {
        /// <summary>
        /// List passed to the preference store constructor; being public and static, any change to
        /// it is seen by every later resolve.
        /// </summary>
        public static List<Record> SupportedPreferenceRecordTypes = new List<Record>
        {
            new Location(),
            new ScaleType(), 
            new Scale(),

            new Database(),
            new AdapterDatabase(),
            new SpectrumPreference(),
            new RecipPreference(),
            new GeneralPreference(),

            //For revision management
            new FileRevision(),
            new Plot(),
            new Container(),
            new Trace(),
            new Relationship(),
            new ControlPreference(),
            new Template(),
            new TemplateOption(),
            new Core.Client.ObjectContainer(),
            new RemoteRackConnection()
        };

        /// <summary>
        /// Version numbers forwarded unchanged to the revision migrator.
        /// </summary>
        private int major;
        private int minor;

        public string PreferenceFile { get; set; }

        public PreferenceModule(int major, int minor)
        {
            // Default file name. PreferenceFile is read inside the registration lambda, so a value
            // set before the store is first resolved is the one used.
            PreferenceFile = "preferences.met";
            this.major = major;
            this.minor = minor;
        }

        protected override void Load(ContainerBuilder builder)
        {
            // Keyed as Stores.Preferences and also exposed as plain IStore as a single instance,
            // so both lookups return the same store; the trailing false, null and false are passed
            // as given.
            builder.Register(c => new Store(c.ResolveNamed<ChannelWrapper<IRepositoryService>>("RepositoryChannelWrapper"),
                                            c.Resolve<IRepositoryServiceEvents>(),
                                            Stores.Preferences,
                                            RepositoryService.ApplicationDataPath,
                                            SupportedPreferenceRecordTypes, PreferenceFile, false, null, false) { UseWorkQueueTransactions = true, MigrateConfig = true, GetDiagnosticInfo = true}
                            ).Keyed<IStore>(Stores.Preferences).SingleInstance().As<IStore>();

            // The user backup goes in the application data folder, the common one in the common
            // data folder. 3000 is passed as given.
            builder.Register(c => new RevisionMigratorCMS(c.ResolveKeyed<IStore>(Stores.Preferences),
                Path.Combine(RepositoryService.ApplicationDataPath, "backup.met"),
                Path.Combine(RepositoryService.CommonApplicationDataPath, "backup.met"),
                c.Resolve<IEnumerable<Setpoint.Core.Model.MigrationRules.MigrationRule>>(), major, minor, 3000)).As<RevisionMigrator>().SingleInstance().As<IRevisionMigrator>();
        }
    }
}
