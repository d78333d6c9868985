using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Normevex.Tests.Collector
{
    /// <summary>
    /// The collector as the README starts it: the built exe under Mono's service host. OnStart
    /// builds the container and hosts the repository and remote data services on 127.0.0.1 (the
    /// ports of its App.config); SIGTERM calls OnStop, which disposes the container.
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

                    // The repository and the remote data server answer on the loopback address.
                    foreach (var port in new[] { 8004, 8003 })
                    {
                        using (var client = new TcpClient())
                        {
                            client.Connect("127.0.0.1", port);
                            Assert.True(client.Connected);
                        }
                    }

                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                    Assert.True(service.WaitForExit(150000), "the service did not stop on SIGTERM");
                    Assert.Contains("Stopping Services", Log(output));
                }
                finally
                {
                    if (!service.HasExited)
                    {
                        service.Kill();
                    }
                    File.Delete(lockFile);
                }
            }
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
