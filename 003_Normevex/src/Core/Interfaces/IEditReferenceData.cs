/*
 * Declares reference editing keyed by Guid: Begin returns an IDisposable, and End is a separate
 * call.
 */
using System;
using System.ServiceModel;
using Normevex.Core.DataTranslator;
using Normevex.Core.Collection;

namespace Normevex.Core.Interfaces
{
    public interface IEditReferenceData
    {
        IDisposable BeginEditingReference(Guid reference);
        void EndEditingReference(Guid reference);
    }
}
