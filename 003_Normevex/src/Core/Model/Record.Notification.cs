namespace Normevex.Core.Model
{
    #region Usings

    using System;
    using System.ComponentModel;

    #endregion Usings

    public partial class Record
    {
        #region Change forwarding

        /// <summary>
        /// When the source raises PropertyChanged for sourceProperty, this record raises it for
        /// targetProperty. Each call adds a forwarding; earlier ones stay.
        /// </summary>
        protected void RedirectNotification(INotifyPropertyChanged source, string sourceProperty, string targetProperty)
        {
            RedirectNotificationAction(source, sourceProperty, () => Notify(targetProperty));
        }

        /// <summary>
        /// When the source raises PropertyChanged for sourceProperty (or for all properties), the
        /// action runs. Each call adds a handler; earlier ones stay.
        /// </summary>
        protected void RedirectNotificationAction(INotifyPropertyChanged source, string sourceProperty, Action action)
        {
            if (source == null || action == null)
            {
                return;
            }

            source.PropertyChanged += (sender, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == sourceProperty)
                {
                    action();
                }
            };
        }

        #endregion Change forwarding
    }
}
