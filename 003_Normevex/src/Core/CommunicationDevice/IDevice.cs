/*
 * Declares two device contracts. IDeviceAccessor is disposable raw access that reads into and
 * writes from streams, each returning an int, plus a bool Reset. IDeviceDiscovery is a WCF service
 * contract whose only operation returns the list of known Device objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Normevex.Core.Domain;
using System.ServiceModel;
using Normevex.Core.Client;
using Normevex.Core.Wcf;

namespace Normevex.Core.CommunicationDevice
{
    #region Public Interfaces

    public interface IDeviceAccessor : IDisposable
    {
        #region Public Methods

        int Read( Stream stream );
        int Write( Stream stream, int lengh );
        bool Reset();

        #endregion
    }

    [ServiceContract]
    public interface IDeviceDiscovery
    {
        #region Public Methods
        [OperationContract]
        List<Device> GetDevices();

        #endregion
    }
    #endregion

}
