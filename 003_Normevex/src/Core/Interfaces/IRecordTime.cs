/*
 * Returns a DateTime for the record, taking an isLatest flag that defaults to false.
 */
using System;
namespace Normevex.Core.Interfaces
{
    public interface IRecordTime
    {
        DateTime GetRecordTime(bool isLatest = false);
    }
}
