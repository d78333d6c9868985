namespace Normevex.Core.Service.Adapter
{
    using System;
    using Normevex.Core.Interfaces;
    using Extensions;

    public class ServiceEvents : IServiceEvents
    {
        #region Fields

        private Action onStopEvent;

        #endregion

        #region Events

        public event Action StopEvent {
            add { onStopEvent += value; }
            remove {
                if( onStopEvent != null ) {
                    onStopEvent -= value;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Notify the service host for which the instance is a Callback that is
        /// is about to be Stopped
        /// </summary>
        public void Stop() {
            // A handler that throws is logged and not propagated, and later handlers on the
            // multicast delegate do not run.
            try {
                if( onStopEvent != null ) {
                    onStopEvent();
                }
            } catch( Exception exc ) {
                exc.Log( "Stop Event Handler failed." );
            }
        }

        #endregion
    }
}
