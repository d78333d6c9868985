using System.ServiceModel;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Collection;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;

namespace Normevex.Core.Domain.DataRecords
{
    /// <summary>
    /// Values start at 1 and are fixed numbers, so they can be stored or sent as integers;
    /// renumbering breaks stored interpretations.
    /// </summary>
    public enum FileInterpretationType
    {
        MetFile = 1, //A .MET file that is not encrypted
        EncrypedMetFile = 2, //An encrypted MET file
        Indexed = 3, //A Setpoint .IDX or .IRZ indexed file
        IndexedCompressed = 4, //A Setpoint indexed and compressed .IRZ file
        RecordSet = 5, // A Setpoint Record set that is not compressed
        CompressedRecordset = 6, // a Setpoint record set fo fast trends that is compressed
        Stream = 7 //A stream of bytes that is Defined in a .MET file and sent using a record set
    }
}
