using System.Windows;
using System.Windows.Controls;

namespace Normevex.Core.Client.Helpers
{
    public static class PasswordBinder
    {
        public static readonly DependencyProperty BoundPassword
            = DependencyProperty.RegisterAttached("BoundPassword", typeof(string), typeof(PasswordBinder), new PropertyMetadata(string.Empty, OnBoundPasswordChanged));

        public static readonly DependencyProperty BindPassword = DependencyProperty.RegisterAttached(
            "BindPassword", typeof(bool), typeof(PasswordBinder), new PropertyMetadata(false, OnBindPasswordChanged));

        private static readonly DependencyProperty UpdatingPassword
            = DependencyProperty.RegisterAttached("UpdatingPassword", typeof(bool), typeof(PasswordBinder), new PropertyMetadata(false));

        private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback runs for any element carrying BoundPassword, but only PasswordBox
            // targets with BindPassword true are handled.
            if (!(d is PasswordBox box)) return;
            // only handle this event when the property is attached to a PasswordBox
            // and when the BindPassword attached property has been set to true
            if (!GetBindPassword(d)) return;
            // avoid recursive updating by ignoring the box's changed event
            box.PasswordChanged -= HandlePasswordChanged;

            var newPassword = (string)e.NewValue;

            // When the change came from the box itself, the flag is set and the box is left alone,
            // so the caret and text are not reset.
            if (!GetUpdatingPassword(box))
                box.Password = newPassword;

            // update the box with the new value
            // now, hook up the box's changed event again
            box.PasswordChanged += HandlePasswordChanged;
        }

        private static void OnBindPasswordChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            // when the BindPassword attached property is set on a PasswordBox, 
            // start listening to its PasswordChanged event

            if (!(dp is PasswordBox box)) return;

            bool wasBound = (bool)e.OldValue;
            bool needToBind = (bool)e.NewValue;

            // Unhooks before hooking so toggling BindPassword never attaches the handler twice.
            if (wasBound) // unhook previous disposed box
                box.PasswordChanged -= HandlePasswordChanged;

            if (needToBind) // hook the newly given box with the updated password
                box.PasswordChanged += HandlePasswordChanged;
        }

        private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
        {
            // The UpdatingPassword flag brackets the write so OnBoundPasswordChanged, which runs
            // synchronously inside SetBoundPassword, skips writing the password back into the box.
            if (!(sender is PasswordBox box)) return;
            // set a flag to indicate that we're updating the password
            SetUpdatingPassword(box, true);
            // push the new password into the BoundPassword property
            SetBoundPassword(box, box.Password);
            // Must be cleared after each push, or later changes from the view model would never
            // reach the box.
            SetUpdatingPassword(box, false);
        }

        public static void SetBindPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(BindPassword, value);
        }

        public static bool GetBindPassword(DependencyObject dp)
        {
            return (bool)dp.GetValue(BindPassword);
        }

        public static string GetBoundPassword(DependencyObject dp)
        {
            return (string)dp.GetValue(BoundPassword);
        }

        public static void SetBoundPassword(DependencyObject dp, string value)
        {
            dp.SetValue(BoundPassword, value);
        }

        private static bool GetUpdatingPassword(DependencyObject dp)
        {
            return (bool)dp.GetValue(UpdatingPassword);
        }

        private static void SetUpdatingPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(UpdatingPassword, value);
        }
    }
}
