/*
 * Serves one fixed instance as an IFactory, optionally registering it for client events once at
 * construction, and forgets it on Release or Dispose.
 */
using System;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Wcf
{
    public sealed class SimpleFactory<T> : IFactory<T>, IDisposable
    {
        private T instance;

        public SimpleFactory(T instance)
        {
            this.instance = instance;
        }

        public SimpleFactory(T instance, IClientEvents events) : this(instance)
        {
            // If T does not implement IService, the cast passes null.
            events.RegisterEvents(instance as IService);
        }

        public T Get() => instance;
        public void Release() => instance = default;
        public void Dispose() => Release();
    }
}
