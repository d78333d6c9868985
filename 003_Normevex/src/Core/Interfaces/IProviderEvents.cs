/*
 * Extends IClientEvents with database initialized and closed events, each paired with a method of
 * matching name.
 */
using System;

namespace Normevex.Core.Interfaces {
    public interface IProviderEvents:IClientEvents {
        event Action DatabaseInitializedEvent;
        event Action DatabaseClosedEvent;

        void DatabaseInitialized();

        void DatabaseClosed();
    }
}
