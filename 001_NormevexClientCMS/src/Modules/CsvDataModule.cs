using Autofac;
using Normevex.CoreDisplay.DataSources;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Modules {
    /// <seealso cref="Autofac.Module" />
    public class CsvDataModule : Module {
        /// <summary>
        /// Gets or sets the CSV data file.
        /// </summary>
        /// <value>
        /// The CSV data file.
        /// </value>
        public string CsvDataFile { get; set; }


        /// <summary>
        /// Override to add registrations to the container.
        /// </summary>
        /// <remarks>
        /// Note that the ContainerBuilder parameter is unique to this module.
        /// </remarks>
        /// <param name="builder">The builder through which components can be
        /// registered.</param>
        protected override void Load(ContainerBuilder builder) {
            // One shared instance registered three ways: by name, as a data source and as a client
            // service, so every resolve returns the same object bound to CsvDataFile as set before
            // the container is built.
            builder.Register(c => new CsvDataSource(CsvDataFile, c.Resolve<Core.Interfaces.IProvider>(), "CsvDataSource"))
                .Named<CoreDisplay.Interfaces.IDataSource>("CsvDataSource")
                .As<CoreDisplay.Interfaces.IDataSource>()
                .As<Core.Interfaces.IClientService>().SingleInstance();
        }
    }
}
