/*
 * Reads an exported CMS archive, splits its configuration records into waveforms, channels and
 * measurements that have no waveform, and writes a text report beside the file for a subclass's
 * CompareData to fill. Compare opens the report writer, loads the archive through OpenFile,
 * buffers a header through Write, writes it, then calls CompareData. Subclasses add lines with
 * Write and push them with FlushResults. The header stays in the shared buffer until
 * ClearResultBuffer runs. GetPath, LookupAssetId and GetRange turn archive records into a server
 * path, an asset id and the test run's time span.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.Core.DataTranslator;

namespace Normevex.CoreDisplay.Files
{
    public abstract class DataCompare
    {
        /// <summary>
        /// Assigned only inside Compare's using block and disposed once CompareData returns, so
        /// FlushResults works only while CompareData runs.
        /// </summary>
        StreamWriter output;
        protected List<Channel> channels;
        protected List<Measurement> measurements;
        protected List<Waveform> waveforms;
        protected List<Record> records;
        protected BufferedCMSMediaSource cms_file;
        protected IProvider provider;
        protected IDataStore data_store;
        /// <summary>
        /// Collects every line passed to Write; it is not emptied after the header is written, so a
        /// flush made before ClearResultBuffer repeats the header.
        /// </summary>
        string test_buffer = "";

        public DataCompare(IDataStore data_store, IProvider provider)
        {
            this.data_store = data_store;
            this.provider = provider;
        }

        protected abstract bool CompareData();

        /// <summary>
        /// Returns false on every path, and CompareData's result is dropped; a null or empty name
        /// writes no report at all.
        /// </summary>
        public bool Compare(string file_name)
        {
            if (!string.IsNullOrEmpty(file_name))
            {
                // Create truncates, so a shorter report replaces the whole of an
                // earlier longer one in the file.
                using (output = new StreamWriter(new FileStream(file_name + "_comparison.txt", System.IO.FileMode.Create)))
                {
                    // Loads the lists before CompareData needs them.
                    OpenFile(file_name);

                    Write("File: " + file_name);

                    Write("CMS: " + provider.GetServerName() + @"\" + provider.GetDatabaseName());

                    output.Write(test_buffer);

                    CompareData();
                }
            }

            return false;
        }

        protected void ClearResultBuffer()
        {
            test_buffer = "";
        }

        protected void Write(string description)
        {
            // Each report line also goes to the error log.
            Log.AtError(description);

            test_buffer += description + Environment.NewLine;
        }

        protected void FlushResults()
        {
            output.Write(test_buffer);
        }

        protected void OpenFile(string file_name)
        {
            cms_file = new BufferedCMSMediaSource(Guid.Empty, new ZipFileMedia(false, "yo", new MediaFileTimeIdAdapter()), "yoyo");
            cms_file.Initialize(file_name);
            records = cms_file.GetConfiguration().ToList();
            waveforms = records.Where(x => x is Waveform).Select(x => x as Waveform).ToList();
            channels = records.Where(x => x is Channel).Select(x => x as Channel).ToList();
            // A measurement that any waveform references by MeasurementId is left out, so only
            // measurements without a waveform remain.
            measurements = records.Where(x => x is Measurement && !waveforms.Any(w=>w.MeasurementId == x.Id)).Select(x => x as Measurement).ToList();
        }

        /// <summary>
        /// The measurement and its channel must both be among the records. Example: rack "R1",
        /// asset path "Plant\Pump", name "Temp" gives \R1\Plant\Pump\Temp; with no SystemRecord it
        /// gives \Plant\Pump\Temp.
        /// </summary>
        protected string GetPath(Guid measurement_id, IList<Record> records)
        {
            var measurement = records.FirstOrDefault(x => x.Id == measurement_id) as Measurement;
            var channel = records.Where(x => x is Channel).Select(x => x as Channel).FirstOrDefault(x => x.Id == measurement.ChannelId);

            var rack = records.Where(x => x is SystemRecord).Select(x => x as SystemRecord).FirstOrDefault();

            var rack_name = @"\";

            // A substring test, so the rack is not added when its name appears anywhere in the
            // asset path.
            if (rack != null && !channel.AssetPath.Contains(rack.RackName))
            {
                rack_name = @"\" + rack.RackName + @"\";
            }

            return rack_name + channel.AssetPath + @"\" + measurement.Name;
        }

        protected Guid LookupAssetId(string path)
        {
            var loc = provider.GetElement(path);
           
            if (loc.IsNull())
            {
                // Drops the first path segment and retries: \R1\Plant\Pump\Temp becomes
                // \Plant\Pump\Temp. Guid.Empty is returned when neither form resolves.
                path = path.Substring(path.IndexOf(@"\", 1));
                loc = provider.GetElement(path);
            }

            return loc.IsNull() ? Guid.Empty : loc.AssetId;
        }

        protected Range<DateTime> GetRange()
        {
            var configuration = cms_file.GetConfiguration();
            var test_runs = configuration.Where(x => x is TestRun).Select(x => x as TestRun);
            // Only the first TestRun is used.
            var test_run = test_runs.FirstOrDefault();

            //Bring the dates back as local ... please...  
            var utc_start = new DateTime(test_run.StartTime.Ticks, DateTimeKind.Local);
            // The ticks are kept unchanged and only the kind is set to Local; no time zone
            // conversion takes place.
            var utc_end = new DateTime(test_run.EndTime.Ticks, DateTimeKind.Local);

            return new Range<DateTime>(utc_start, utc_end);
        }
    }
}
