/*
 * Wires WPF routed UI commands to client callbacks that take a Guid and a parameter.
 * CreateAndRegisterCommandBinding must run first: it builds a CommandBinding, registers it as a
 * class binding for every Window and keeps it, so that AddRoutedHandler and RemoveRoutedHandler
 * can later attach or detach extra Executed handlers on it. Each callback is wrapped in a handler
 * that is stored per callback, so it can be found again for removal. CommandOwner keeps one
 * binding object per command.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Normevex.Core.Client.Commands{
    public class CommandOwner{
        public readonly Dictionary<RoutedUICommand, NormevexCommandBinding> NormevexCommandBindings = new Dictionary<RoutedUICommand, NormevexCommandBinding>();

        public void AddNormevexCommandBinding(NormevexCommandBinding normevexCommandBinding, RoutedUICommand commandType){
            // The first binding added for a command is kept, and later ones are ignored.
            if (NormevexCommandBindings.ContainsKey(commandType)) return;
            NormevexCommandBindings.Add(commandType, normevexCommandBinding);
        }

        
    }
    public class NormevexCommandBinding{
        public CommandBinding CommandBinding { get; set; }

        public void CreateAndRegisterCommandBinding(RoutedUICommand applicationCommandType,
            Action<Guid, object> clientHandler, Action<Guid, object, CanExecuteRoutedEventArgs> canExecuteCommand){
            var routedCommand = CreateRoutedEventHandler(applicationCommandType, clientHandler);
            // The can-execute callback always receives Guid.Empty as its id, while executed
            // callbacks receive UI.CommandOwnerId.
            var commandBinding = new CommandBinding(applicationCommandType, routedCommand, (sender, e) => canExecuteCommand(Guid.Empty, sender, e));
            CommandManager.RegisterClassCommandBinding(typeof(Window), commandBinding);
            CommandBinding = commandBinding;
            // Dictionary.Add throws ArgumentException if the same callback is registered here
            // twice.
            routedHandlers.Add(clientHandler, routedCommand);
        }

        private readonly Dictionary<Action<Guid, object>, ExecutedRoutedEventHandler> routedHandlers =
            new Dictionary<Action<Guid, object>, ExecutedRoutedEventHandler>();

        private ExecutedRoutedEventHandler CreateRoutedEventHandler(RoutedUICommand applicationCommand,
            Action<Guid, object> handler){
            return (sender, args) =>{
                if (!UI.BlockCommands()){
                    var source = args.OriginalSource as ICommandSource;
                    // The command source's own CommandParameter is used only when the routed args
                    // carry no parameter.
                    if (source != null && args.Parameter == null)
                        handler(UI.CommandOwnerId, source.CommandParameter);
                    else
                        handler(UI.CommandOwnerId, args.Parameter);
                }
                // UI.ResetBlock runs after every execution, whether or not the callback was
                // invoked.
                UI.ResetBlock(applicationCommand);
            };
        }

        public void AddRoutedHandler(RoutedUICommand applicationCommandType, Action<Guid, object> clientHandler){
            var routedCommand = CreateRoutedEventHandler(applicationCommandType, clientHandler);
            // Indexer assignment overwrites a wrapper already stored for this callback instead of
            // throwing.
            routedHandlers[clientHandler] = routedCommand;
            CommandBinding.Executed += routedCommand;
        }

        public void RemoveRoutedHandler(Action<Guid, object> clientHandler){
            if (!routedHandlers.TryGetValue(clientHandler, out var routedCommand)) return;

            CommandBinding.Executed -= routedCommand;
            routedHandlers.Remove(clientHandler);
        }
    }
}
