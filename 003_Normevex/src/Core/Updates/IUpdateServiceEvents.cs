using System;
using System.ServiceModel;

using Normevex.Core.Interfaces;

namespace Normevex.Core.Updates {
    /// <summary>
    /// Callback side of the update service; an existing file is reported back instead of
    /// overwritten.
    /// </summary>
    public interface IUpdateServiceEvents : IClientEvents {
        /// <summary>
        /// This is surfaced so the client can prompt the user and decide what to do.
        /// event(
        ///     sender: server object who caused this event,
        ///     filePath: the existing local filePath;
        /// )
        /// </summary>
        event Action<Object, String> FileExistsNotificationEvent;
        /// <summary>
        /// This is surfaced so the client can prompt the user and decide what to do.
        /// </summary>
        [OperationContract]
        void FileExistsNotification ( Object sender, String filePath );
    }
}
