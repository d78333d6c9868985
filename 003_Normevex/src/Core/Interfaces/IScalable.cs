/*
 * Links an implementer to a Scale both by settable id and by object, alongside a read-only
 * ScaleType.
 */
using System;
using Normevex.Core.Domain.CMS;

namespace Normevex.Core.Interfaces
{
    public interface IScalable
    {
        Guid ScaleId { get; set; }
        Scale Scale { get; set; }
        ScaleType ScaleType { get; }
    }
}
