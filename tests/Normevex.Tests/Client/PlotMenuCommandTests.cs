using System;
using System.Threading;
using System.Windows.Input;
using Normevex.Client.CMS.Commands;
using Xunit;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// The plots' context menu items (ContextMenuCommand): an item that follows another command's
    /// CanExecuteChanged lets go of that command once the menu item is gone.
    /// </summary>
    public class PlotMenuCommandTests
    {
        /// <summary>A command that outlives the menus built on it.</summary>
        private sealed class LastingCommand : ICommand
        {
            public event EventHandler CanExecuteChanged;

            public bool IsFollowed => CanExecuteChanged != null;

            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter)
            {
            }
        }

        [Fact]
        public void AMenuItemOnALastingCommandIsCollectedAndStopsFollowingIt()
        {
            var lasting = new LastingCommand();
            // The menu item is made and dropped on a thread of its own, so no stack holds it.
            var menu = new Thread(() => new ContextMenuCommand<object>(lasting, false));
            menu.Start();
            menu.Join();
            Assert.True(lasting.IsFollowed);

            for (var i = 0; i < 10 && lasting.IsFollowed; i++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            Assert.False(lasting.IsFollowed);
        }
    }
}
