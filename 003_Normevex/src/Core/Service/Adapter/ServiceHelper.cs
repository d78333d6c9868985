/*
 * Wraps queries and control of Windows services: the logon account is read through a WMI query on
 * Win32_Service, while status, start, stop and restart go through ServiceController. The start,
 * stop and restart helpers swallow every exception, including wait timeouts, so callers get no
 * signal of success and have to call GetServiceStatus afterwards.
 */
using System;
using System.Management;
using System.ServiceProcess;
using Normevex.Core.Extensions;

namespace Normevex.Core.Service.Adapter
{
	public static class ServiceHelper
	{
		public static string GetServiceAccount(string serviceName)
		{
			var serviceAccount = string.Empty;

			// The service name is escaped before it is placed in the WQL string; if no service
			// matches, the initial empty value is returned.
			var query = new SelectQuery($"select name, startname from Win32_Service where name = '{EscapeWql(serviceName)}'");
			using (var searcher = new ManagementObjectSearcher(query))
			{
				foreach (var managementBaseObject in searcher.Get())
				{
					var use = (ManagementObject)managementBaseObject;
					serviceAccount = (string)use["startname"];
				}
			}
			
			return serviceAccount;
		}

		/// <summary>
		/// Backslashes are doubled first and single quotes are then prefixed with a backslash, so
		/// a'b becomes a\'b; doing it in the other order would double the backslashes that were
		/// just added.
		/// </summary>
		private static string EscapeWql(string value)
		{
			return value?.Replace("\\", "\\\\").Replace("'", "\\'");
		}

		public static ServiceControllerStatus GetServiceStatus(string serviceName)
		{
			var controller = new ServiceController(serviceName);
			return controller.Status;
		}

		public static void StartService(string serviceName, int timeoutMilliseconds)
		{
			var controller = new ServiceController(serviceName);
			try
			{
				TimeSpan wait = TimeSpan.FromMilliseconds(timeoutMilliseconds);
				try
				{
					// A failed start is ignored, so the wait below still runs; for a service that
					// is already running it returns at once.
					controller.Start();
				}
				catch
				{
					// ignored
				}

				controller.WaitForStatus(ServiceControllerStatus.Running, wait);
			}
			catch
			{
				// ignored
			}
		}

		public static void StopService(string serviceName, int timeoutMilliseconds)
		{
			var controller = new ServiceController(serviceName);
			try
			{
				TimeSpan wait = TimeSpan.FromMilliseconds(timeoutMilliseconds);
				controller.Stop();
				controller.WaitForStatus(ServiceControllerStatus.Stopped, wait);
			}
			catch
			{
				// ignored
			}
		}

		public static void RestartService(string serviceName, int timeoutMilliseconds)
		{
			var controller = new ServiceController(serviceName);
			try
			{
				// The start phase only gets the time the stop phase left over: with a 10000 ms
				// timeout and a stop that took 3000 ms, 7000 ms remain for the start.
				int stopStartedAt = Environment.TickCount;
				TimeSpan wait = TimeSpan.FromMilliseconds(timeoutMilliseconds);
				controller.Stop();
				controller.WaitForStatus(ServiceControllerStatus.Stopped, wait);

				// count the rest of the timeout
				int stopEndedAt = Environment.TickCount;
				wait = TimeSpan.FromMilliseconds(timeoutMilliseconds - (stopEndedAt - stopStartedAt));
				controller.Start();
				controller.WaitForStatus(ServiceControllerStatus.Running, wait);
			}
			catch
			{
				// ignored
			}
		}
	}
}
