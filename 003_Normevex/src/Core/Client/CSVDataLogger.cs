/*
 * Writes the online store's measurements to a CSV file on the desktop for as long as a device
 * stays connected. Start runs an endless background loop through StartAction. When the shared
 * DeviceSelector reports a connection, the loop opens the file, writes a header of asset paths,
 * then appends one timestamped row of current data per pass until the connection ends. Any
 * exception is logged and the outer loop begins again, recreating the file.
 */
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Normevex.Core.Client
{
    public class CSVDataLogger : IClientService
    {
        private IActiveDisplayConfig active;
        /// <summary>
        /// Keyed by measurement Id; because it is sorted, the header and every data row share the
        /// same column order.
        /// </summary>
        private SortedDictionary<Guid, Measurement> measurements;
        public CSVDataLogger(IActiveDisplayConfig active)
        {
            this.active = active;
            measurements = new SortedDictionary<Guid, Measurement>();
        }
        public void Start()
        {
            Task.Factory.StartAction(() =>
            {
                while (true)
                {
                    try
                    {
                        if (DeviceSelector.Selector.IsConnected)
                        {
                            // Waits eight seconds after a connection is seen before touching the
                            // file or the store.
                            Thread.Sleep(8000);
                            // The file is always Data.csv on the desktop. Create truncates, so
                            // each new connection replaces any existing file. FileShare.Read
                            // allows other readers while logging.
                            using (var sw = new StreamWriter(new FileStream(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Data.csv"), FileMode.Create, FileAccess.ReadWrite, FileShare.Read)))
                            {

                                // Cleared because each connection rebuilds the columns; Add below
                                // throws on a repeated Id, which is logged and restarts the cycle.
                                measurements.Clear();
                                sw.Write("Time stamp,");
                                All.AllStores[Stores.Online].All(new Measurement()).Each(m => measurements.Add(m.Id, m));

                                // Every header cell ends with a comma, as every data cell does, so
                                // the columns line up across rows.
                                foreach (var m in measurements.Values) { sw.Write(active.GetAssetPath(m.Id) + ","); }
                                sw.Write(sw.NewLine);
                                while (DeviceSelector.Selector.IsConnected)
                                {
                                    IEnumerable<Data> data = DeviceSelector.Selector.ActiveDevice.GetStream(Resource.CurrentData).ToObjects<Record>().Select(r => r as Data);
                                    // Local time to hundredths of a second, month first.
                                    string time = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.ff");
                                    sw.Write(time + ",");
                                    "Writing Sample".AtWarning();
                                    foreach (Measurement meas in measurements.Values)
                                    {
                                        Data d = data.FirstOrDefault(dd => dd.Id == meas.Id);

                                        // A measurement with no reading gets an empty cell, so the
                                        // later values on that row stay under their headers.
                                        if (d.IsNotNull())
                                            sw.Write(d.Value + ",");
                                        else
                                            sw.Write(",");
                                    }
                                    // Flushing each finished row lets readers admitted by
                                    // FileShare.Read see it at once; rows follow each other with
                                    // no pause beyond the time GetStream takes.
                                    sw.Write(sw.NewLine);
                                    sw.Flush();
                                }

                            }

                        }
                    }
                    catch (Exception e) { e.Log("CSV Logging Error"); }
                }

            }, "");
        }


    }
}
