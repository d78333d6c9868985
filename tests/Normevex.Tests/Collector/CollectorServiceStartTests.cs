using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Normevex.Tests.Collector
{
    /// <summary>
    /// The collector as the README starts it: the stand-in rack's program, then the built exe
    /// under Mono's service host, with the shipped adapter.set in the common application data
    /// folder. OnStart builds the container and hosts the repository and remote data services on
    /// 127.0.0.1 (the ports of its App.config); the service collects from the rack into its archive
    /// folder; SIGTERM calls OnStop, which disposes the container within seconds.
    /// </summary>
    public class CollectorServiceStartTests
    {
        [Fact]
        public void TheServiceHostStartsTheCollectorItHostsOnLoopbackAndStopsOnSigterm()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "002_Normevex")))
            {
                dir = dir.Parent;
            }
            var exe = Path.Combine(dir.FullName, "002_Normevex", "bin", "Debug", "net48", "Normevex.Collector.Service.exe");
            var lockFile = Path.Combine(Path.GetTempPath(), "nvx-collector-" + Guid.NewGuid().ToString("N") + ".lock");
            var settingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Setpoint", "Software");
            var settings = Path.Combine(settingsFolder, "adapter.set");
            var placedSettings = !File.Exists(settings);
            Directory.CreateDirectory(settingsFolder);
            File.Copy(Path.Combine(Path.GetDirectoryName(exe), "adapter.set"), settings, true);

            var rack = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(dir.FullName, "stubs", "SimulatorRack", "bin", "Debug", "net48", "SimulatorRack.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            rack.BeginOutputReadLine();
            rack.BeginErrorReadLine();
            var info = new ProcessStartInfo("mono-service", $"--no-daemon -l:{lockFile} \"{exe}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = dir.FullName
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            var output = new StringBuilder();
            using (var service = Process.Start(info))
            {
                service.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                service.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                service.BeginOutputReadLine();
                service.BeginErrorReadLine();
                try
                {
                    var started = DateTime.UtcNow;
                    while (!Log(output).Contains("Starting remote service: net.tcp://127.0.0.1:8003/SetpointDataSource") && DateTime.UtcNow - started < TimeSpan.FromSeconds(90) && !service.HasExited)
                    {
                        Thread.Sleep(500);
                    }
                    Assert.False(service.HasExited, Log(output));

                    // The repository, the remote data server and the rack answer on the loopback address.
                    foreach (var port in new[] { 8004, 8003, 8010 })
                    {
                        using (var client = new TcpClient())
                        {
                            client.Connect("127.0.0.1", port);
                            Assert.True(client.Connected);
                        }
                    }

                    // The rack is collected into the archive folder of adapter.set; the first write
                    // comes a minute after the collector is configured.
                    while (!Log(output).Contains(CollectionLine) && DateTime.UtcNow - started < TimeSpan.FromSeconds(240) && !service.HasExited)
                    {
                        Thread.Sleep(1000);
                    }
                    Assert.True(Log(output).Contains(CollectionLine), Errors(output));

                    var beforeStop = Log(output).Length;
                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                    Assert.True(service.WaitForExit(20000), "the service did not stop on SIGTERM");
                    service.WaitForExit(); // drains the redirected output, which the timed wait does not
                    // OnStop stops the collector, which writes what it holds. (The log sends its lines
                    // out in batches, and the last batch, with "Stopping Services", may go unsent.)
                    Assert.Contains("Flushing data before stopping", Log(output).Substring(beforeStop));
                }
                finally
                {
                    if (!service.HasExited)
                    {
                        service.Kill();
                    }
                    if (!rack.HasExited)
                    {
                        rack.Kill();
                    }
                    rack.Dispose();
                    File.Delete(lockFile);
                    if (placedSettings)
                    {
                        File.Delete(settings);
                    }
                }
            }
        }

        /// <summary>
        /// The archive collector writes what it collected from the rack (the XC archive needs no
        /// licence).
        /// </summary>
        private const string CollectionLine = "FileCollector::XC::127.0.0.1 Writing data";

        /// <summary>
        /// The errors and state changes the service logged, for a failure message.
        /// </summary>
        private static string Errors(StringBuilder output)
        {
            return string.Join(Environment.NewLine, Log(output).Split('\n').Where(l => l.Contains(" ERROR  >>") || l.Contains("Changing state")).Take(40));
        }

        private static string Log(StringBuilder output)
        {
            lock (output)
            {
                return output.ToString();
            }
        }
    }
}
