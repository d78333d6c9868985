/*
 * Lists device kinds as values 0 through 9, with Unknown as the zero default, and routes
 * TypeDescriptor conversions of the type through DeviceTypeConverter.
 */
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Events;
using Normevex.Core.Model;
using System.ComponentModel;
using System.ServiceModel;
using Microsoft.Win32;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Service;
using SetpointConnector.Data;
using Normevex.Core.Extensions;
using Normevex.Core.Domain.Service;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Domain.Service
{
    [TypeConverter(typeof(DeviceTypeConverter))]
    public enum DeviceType
    {
        Unknown = 0,
        Preference = 1,
        /// <summary>
        /// Only Vc8000, SetpointConnector and DataDiode carry a translation key; the other seven
        /// members have none.
        /// </summary>
        [TranslatationKey("DeviceType_Vc8000")]
        Vc8000 = 2,
        [TranslatationKey("DeviceType_SetpointConnector")]
        SetpointConnector = 3,
        [TranslatationKey("DeviceType_DataDiode")]
        DataDiode = 4,
        Import = 5,
        Export = 6,
        PiSystem = 7,
        Pcom = 8,
        Smart = 9
    }
}
