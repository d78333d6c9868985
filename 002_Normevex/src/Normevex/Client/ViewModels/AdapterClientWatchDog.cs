/*
 * Ties the client's lifetime to a Windows service given by name. Start hands CheckService to the
 * injected poller's Loop and binds the StopService application command to ExecuteStopService. When
 * a check finds the service stopped, it shows a translated error message and ends the whole client
 * process with exit code 1. The start and stop methods read the service's status first and only
 * ask for a change when the service is not already in the target state.
 */
using System;
using System.ServiceProcess;
using System.Text;
using System.Windows;

using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;
using Normevex.Core.Service.Adapter;

namespace Normevex.Client.ViewModels
{
    public class AdapterClientWatchDog : IClientService
    {
        #region Fields

        private IPoller servicePoller;
        private string serviceName;


        #endregion

        #region Constructor

        public AdapterClientWatchDog(string serviceName, IPoller servicePoller)
        {
            this.serviceName = serviceName;
            this.servicePoller = servicePoller;
        }

        #endregion

        public void ExecuteStartService(string notUsed)
        {
            // Any state other than Running, such as Stopped or StartPending, leads to a start
            // request with a timeout of 10000.
            if (ServiceControllerStatus.Running != ServiceHelper.GetServiceStatus(this.serviceName))
            {
                ServiceHelper.StartService(this.serviceName, 10000);
            }
        }

        public void ExecuteStopService(Guid id, object notUsed)
        {
            // Any state other than Stopped leads to a stop request; both parameters are ignored.
            if (ServiceControllerStatus.Stopped != ServiceHelper.GetServiceStatus(this.serviceName))
            {
                ServiceHelper.StopService(this.serviceName, 10000);
            }
        }

        void CheckService()
        {
            ServiceControllerStatus status = ServiceHelper.GetServiceStatus(this.serviceName);
            string account = ServiceHelper.GetServiceAccount(this.serviceName);

            if (status == ServiceControllerStatus.Stopped)
            {
                StringBuilder builder = new StringBuilder();

                builder.AppendLine("SPADisconnectedMessage".Translate());

                UI.ShowMessage(builder.ToString(), MessageBoxImage.Error);

                // Ends the process right after the blocking message box is closed, so the client
                // never runs on while the service is stopped.
                System.Environment.Exit(1);
            }
        }

        public void Start()
        {
            this.servicePoller.Loop(this.CheckService);
            UI.AddApplicationCommandBinding(NormevexCommands.StopService, this.ExecuteStopService);
        }
    }
}
