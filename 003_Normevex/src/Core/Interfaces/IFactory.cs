/*
 * Declares a covariant, disposable factory with Get returning T, and Release.
 */
using System;

namespace Normevex.Core.Interfaces
{
    public interface IFactory<out T> : IDisposable
    {
        T Get();
        void Release();
    }
}
