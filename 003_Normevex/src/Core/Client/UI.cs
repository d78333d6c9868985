using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Normevex.Core.Client.Commands;
using Normevex.Core.Model;

namespace Normevex.Core.Client
{
    /// <summary>
    /// The one door from view models and services to the screens: dispatcher access, dialogs,
    /// message boxes, the busy cursor and the application-wide command bindings.
    /// Without a UI dispatcher (a service, or tests where no WPF application runs) updates run
    /// directly on the calling thread and the screen-only work (cursor, raising commands) is
    /// skipped. Command bindings are kept whenever they are added: they are class bindings of
    /// every window, so those added while the container builds the application reach it.
    /// </summary>
    public static class UI
    {
        #region Fields

        private static Dispatcher uiDispatcher;

        private static int busyLevel;

        private static bool blockNext;

        /// <summary>
        /// Set once CurrentGrid and CurrentGridItem follow the grids' change commands.
        /// </summary>
        private static bool gridTracked;

        #endregion

        #region Events

        /// <summary>
        /// Raised once the main control has loaded, so command bindings can target it.
        /// </summary>
        public static event Action MainWindowLoaded;

        public static event Action GridChanged;

        public static event Action GridItemChanged;

        #endregion

        #region Properties

        public static Notifier Notifier { get; set; }

        /// <summary>
        /// The main window. Setting it also makes its dispatcher the one UI updates run on.
        /// </summary>
        public static Control MainControl
        {
            get
            {
                return Shell.MainControl;
            }

            set
            {
                Shell.MainControl = value;
                if (value != null)
                {
                    Attach(value.Dispatcher);
                    value.Loaded += (sender, e) => MainWindowLoaded?.Invoke();
                    if (!gridTracked)
                    {
                        gridTracked = true;
                        AddApplicationCommandBinding(NormevexCommands.CurrentGridChanged, (id, grid) => CurrentGrid = grid as DataGrid);
                        AddApplicationCommandBinding(NormevexCommands.CurrentCellItemChanged, (id, item) => SetGridItem(item as Record));
                    }
                }
            }
        }

        public static DataGrid CurrentGrid
        {
            get
            {
                return Shell.CurrentGrid;
            }

            set
            {
                Shell.CurrentGrid = value;
                GridChanged?.Invoke();
            }
        }

        public static Record CurrentGridItem { get; private set; }

        /// <summary>
        /// The owner id handed to command handlers: the id given to RaiseExternalCommand while it
        /// runs, otherwise Guid.Empty.
        /// </summary>
        public static Guid CommandOwnerId { get; private set; }

        public static MessageBoxService MessageBox => Shell.MessageBox;

        #endregion

        #region Dispatcher

        /// <summary>
        /// Makes <paramref name="dispatcher"/> the UI dispatcher (the application's, until the main
        /// control is set).
        /// </summary>
        internal static void Attach(Dispatcher dispatcher)
        {
            uiDispatcher = dispatcher;
        }

        private static bool RunsDirectly
        {
            get
            {
                var d = uiDispatcher;
                return d == null || d.HasShutdownStarted || d.CheckAccess();
            }
        }

        /// <summary>
        /// Runs <paramref name="action"/> on the UI thread and waits for it. A non-empty name times
        /// the update in the log.
        /// </summary>
        public static void Update(Action action, string name = "", DispatcherPriority priority = DispatcherPriority.Send)
        {
            Action run = string.IsNullOrEmpty(name) ? action : () => Log.It(name, action);
            if (RunsDirectly)
            {
                run();
            }
            else
            {
                uiDispatcher.Invoke(priority, run);
            }
        }

        /// <summary>
        /// Queues <paramref name="action"/> on the UI thread without waiting.
        /// </summary>
        public static void BeginUpdate(Action action, DispatcherPriority priority = DispatcherPriority.Normal, string name = "")
        {
            Action run = string.IsNullOrEmpty(name) ? action : () => Log.It(name, action);
            var d = uiDispatcher;
            if (d == null || d.HasShutdownStarted)
            {
                run();
            }
            else
            {
                d.BeginInvoke(priority, run);
            }
        }

        /// <summary>
        /// Lets the UI thread lay out and render what is pending before the caller goes on.
        /// </summary>
        public static void Render()
        {
            var d = uiDispatcher;
            if (d != null && !d.HasShutdownStarted)
            {
                d.Invoke(DispatcherPriority.Background, new Action(() => { }));
            }
        }

        #endregion

        #region Busy

        /// <summary>
        /// Shows the wait cursor until the matching NotBusy; calls nest. Returns the busy level
        /// reached, which NotBusy(level) unwinds to. <paramref name="wait"/> sets the cursor
        /// before returning instead of queueing it.
        /// </summary>
        public static int Busy(bool wait = false)
        {
            var level = Interlocked.Increment(ref busyLevel);
            if (level == 1)
            {
                ShowBusy(true, wait);
            }

            return level;
        }

        /// <summary>
        /// Runs <paramref name="action"/> under the wait cursor; <paramref name="wait"/> as in
        /// Busy(bool).
        /// </summary>
        public static void Busy(Action action, bool wait = false)
        {
            var level = Busy(wait);
            try
            {
                action();
            }
            finally
            {
                NotBusy(level);
            }
        }

        public static void BeginBusy()
        {
            Busy(false);
        }

        /// <summary>
        /// Ends one Busy, or with <paramref name="level"/> every Busy from that level up.
        /// </summary>
        public static void NotBusy(int level = 0, bool wait = false)
        {
            int current, next;
            do
            {
                current = busyLevel;
                next = level > 0 ? Math.Min(current, level - 1) : Math.Max(current - 1, 0);
            }
            while (Interlocked.CompareExchange(ref busyLevel, next, current) != current);

            if (current > 0 && next == 0)
            {
                ShowBusy(false, wait);
            }
        }

        public static void EndNotBusy()
        {
            NotBusy(0, false);
        }

        private static void ShowBusy(bool busy, bool wait)
        {
            if (uiDispatcher == null)
            {
                return;
            }

            Action set = () => Mouse.OverrideCursor = busy ? Cursors.Wait : null;
            if (wait)
            {
                Update(set);
            }
            else
            {
                BeginUpdate(set);
            }
        }

        #endregion

        #region Dialogs

        /// <summary>
        /// Pairs a dialog interface (or view model type) with the window that shows it.
        /// </summary>
        public static void RegisterDialog<TDialog, TWindow>() where TWindow : Window, new()
        {
            lock (Shell.DialogTypes)
            {
                Shell.DialogTypes[typeof(TDialog)] = () => new TWindow();
            }
        }

        /// <summary>
        /// Creates the window registered for <typeparamref name="T"/> with
        /// <paramref name="dataContext"/>, without showing it.
        /// </summary>
        public static T GetWindow<T>(object dataContext)
        {
            Window window = null;
            Update(() => window = CreateWindow(typeof(T), dataContext));
            return (T)(object)window;
        }

        /// <summary>
        /// Shows the dialog registered for <typeparamref name="T"/> modally and returns it once it
        /// has closed. <paramref name="owned"/> makes the main window its owner.
        /// </summary>
        public static T ShowDialog<T>(object dataContext, bool owned = true, bool topmost = false)
        {
            Window window = null;
            Update(() =>
            {
                window = CreateWindow(typeof(T), dataContext);
                if (owned && MainControl is Window owner && owner != window && owner.IsLoaded)
                {
                    window.Owner = owner;
                }

                window.Topmost = topmost;
                lock (Shell.OpenDialogs)
                {
                    Shell.ModalDialogs.Add(window);
                }

                window.ShowDialog();
            });
            return (T)(object)window;
        }

        /// <summary>
        /// Shows the window registered for <typeparamref name="T"/> without waiting; an open one is
        /// brought forward with the new data context.
        /// </summary>
        public static T Show<T>(object dataContext)
        {
            return (T)(object)ShowWindow(typeof(T), dataContext, true);
        }

        /// <summary>
        /// Shows the window registered for the data context's own type (or a base type), falling
        /// back to the one registered for object.
        /// </summary>
        public static void Show(object dataContext)
        {
            ShowWindow(WindowKey(dataContext.GetType()), dataContext, true);
        }

        /// <summary>
        /// Shows a new window registered for <typeparamref name="T"/> without waiting.
        /// </summary>
        public static T GetShowWindow<T>(object dataContext)
        {
            return (T)(object)ShowWindow(typeof(T), dataContext, false);
        }

        /// <summary>
        /// Closes the open dialog registered for <typeparamref name="T"/>; a modal one returns
        /// <paramref name="dialogResult"/> from its ShowDialog.
        /// </summary>
        public static void CloseDialog<T>(bool dialogResult = true)
        {
            Window window;
            lock (Shell.OpenDialogs)
            {
                Shell.OpenDialogs.TryGetValue(typeof(T), out window);
            }

            if (window != null)
            {
                Update(() => Close(window, dialogResult));
            }
        }

        public static void CloseDialogs()
        {
            List<Window> windows;
            lock (Shell.OpenDialogs)
            {
                windows = Shell.OpenDialogs.Values.ToList();
            }

            windows.ForEach(w => Update(() => Close(w, false)));
        }

        private static Type WindowKey(Type type)
        {
            lock (Shell.DialogTypes)
            {
                for (var t = type; t != null; t = t.BaseType)
                {
                    if (Shell.DialogTypes.ContainsKey(t))
                    {
                        return t;
                    }
                }
            }

            return typeof(object);
        }

        private static Window ShowWindow(Type key, object dataContext, bool reuse)
        {
            Window window = null;
            Update(() =>
            {
                if (reuse)
                {
                    lock (Shell.OpenDialogs)
                    {
                        Shell.OpenDialogs.TryGetValue(key, out window);
                    }
                }

                if (window == null)
                {
                    window = CreateWindow(key, dataContext);
                    window.Show();
                }
                else
                {
                    window.DataContext = dataContext;
                    window.Activate();
                }
            });
            return window;
        }

        private static Window CreateWindow(Type key, object dataContext)
        {
            Func<Window> create;
            lock (Shell.DialogTypes)
            {
                if (!Shell.DialogTypes.TryGetValue(key, out create))
                {
                    throw new InvalidOperationException("No window registered for " + key.Name);
                }
            }

            var window = create();
            window.DataContext = dataContext;
            lock (Shell.OpenDialogs)
            {
                Shell.OpenDialogs[key] = window;
            }

            window.Closed += (sender, e) =>
            {
                lock (Shell.OpenDialogs)
                {
                    Shell.ModalDialogs.Remove(window);
                    Window open;
                    if (Shell.OpenDialogs.TryGetValue(key, out open) && open == window)
                    {
                        Shell.OpenDialogs.Remove(key);
                    }
                }
            };
            return window;
        }

        private static void Close(Window window, bool dialogResult)
        {
            bool modal;
            lock (Shell.OpenDialogs)
            {
                modal = Shell.ModalDialogs.Contains(window);
            }

            if (modal && window.IsVisible)
            {
                window.DialogResult = dialogResult;
            }
            else
            {
                window.Close();
            }
        }

        #endregion

        #region Messages

        public static void ShowMessage(string message, MessageBoxImage icon = MessageBoxImage.Information, string caption = null)
        {
            Update(() => MessageBox.Show(MainControl as Window, message, MessageBoxButton.OK, icon, caption ?? string.Empty));
        }

        /// <summary>
        /// Shows <paramref name="message"/> over the open dialog registered for
        /// <typeparamref name="T"/>, or over the main window when none is open.
        /// </summary>
        public static void ShowMessage<T>(string message)
        {
            Window owner;
            lock (Shell.OpenDialogs)
            {
                Shell.OpenDialogs.TryGetValue(typeof(T), out owner);
            }

            Update(() => MessageBox.Show(owner ?? MainControl as Window, message, MessageBoxButton.OK, MessageBoxImage.Information));
        }

        /// <summary>
        /// Shows the notifier's current message and hides it again after
        /// <paramref name="milliseconds"/>.
        /// </summary>
        public static void ShowCurrentMessage(int milliseconds)
        {
            var notifier = Notifier;
            if (notifier == null)
            {
                return;
            }

            Update(() => notifier.ShowNotification = true);
            Task.Delay(milliseconds).ContinueWith(_ => BeginUpdate(() => notifier.ShowNotification = false));
        }

        public static void SetNotification(string message)
        {
            var notifier = Notifier;
            if (notifier != null)
            {
                BeginUpdate(() => notifier.Notify = message);
            }
        }

        /// <summary>
        /// Asks for a line of text; an empty answer or Cancel gives an empty string.
        /// </summary>
        public static string ShowInputDialog(string message, string title, string defaultValue)
        {
            string value = string.Empty;
            Update(() => value = Microsoft.VisualBasic.Interaction.InputBox(message, title, defaultValue));
            return value;
        }

        /// <summary>
        /// Asks for a line of text; false when the answer is empty or the dialog was cancelled.
        /// </summary>
        public static bool ShowInputDialog(string message, string title, string defaultValue, out string value)
        {
            value = ShowInputDialog(message, title, defaultValue);
            return value.Length > 0;
        }

        #endregion

        #region File dialogs

        /// <summary>
        /// Returns the chosen file, or an empty string when cancelled. Filter and title may be
        /// string table keys.
        /// </summary>
        public static string ShowOpenDialog(string filter, string title, bool checkFileExists = false)
        {
            var result = string.Empty;
            Update(() =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = Text(filter),
                    Title = Text(title),
                    CheckFileExists = checkFileExists
                };
                if (ShowFileDialog(dialog))
                {
                    result = dialog.FileName;
                }
            });
            return result;
        }

        /// <summary>
        /// Returns the file to write, or an empty string when cancelled. Filter and title may be
        /// string table keys; <paramref name="fileOk"/> may cancel the choice.
        /// </summary>
        public static string ShowSaveDialog(string title, string filter, bool overwritePrompt = false, string fileName = "", CancelEventHandler fileOk = null)
        {
            var result = string.Empty;
            Update(() =>
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = Text(title),
                    Filter = Text(filter),
                    OverwritePrompt = overwritePrompt,
                    FileName = fileName ?? string.Empty
                };
                if (fileOk != null)
                {
                    dialog.FileOk += fileOk;
                }

                if (ShowFileDialog(dialog))
                {
                    result = dialog.FileName;
                }
            });
            return result;
        }

        /// <summary>
        /// Returns the chosen folder, or an empty string when cancelled.
        /// </summary>
        public static string ShowFolderDialog(string selectedPath, string description = null)
        {
            var result = string.Empty;
            Update(() =>
            {
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = selectedPath ?? string.Empty, Description = description ?? string.Empty })
                {
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        result = dialog.SelectedPath;
                    }
                }
            });
            return result;
        }

        private static bool ShowFileDialog(Microsoft.Win32.FileDialog dialog)
        {
            var owner = MainControl as Window;
            return (owner != null && owner.IsLoaded ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true;
        }

        /// <summary>
        /// A string table entry for <paramref name="keyOrText"/> when there is one, else the text
        /// itself.
        /// </summary>
        private static string Text(string keyOrText)
        {
            string translated;
            return StringTable.TryGet(keyOrText, Thread.CurrentThread.CurrentUICulture, out translated) ? translated : keyOrText;
        }

        #endregion

        #region Resources

        public static object TryFindResource(object key)
        {
            if (uiDispatcher == null)
            {
                return null;
            }

            object resource = null;
            Update(() => resource = MainControl?.TryFindResource(key) ?? Application.Current?.TryFindResource(key));
            return resource;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Binds <paramref name="handler"/> to <paramref name="command"/> in every window. The first
        /// binding of a command sets its can-execute test (always true when none is given).
        /// </summary>
        public static void AddApplicationCommandBinding(RoutedUICommand command, Action<Guid, object> handler, Action<Guid, object, CanExecuteRoutedEventArgs> canExecute = null)
        {
            lock (Shell.Commands)
            {
                NormevexCommandBinding binding;
                if (Shell.Commands.NormevexCommandBindings.TryGetValue(command, out binding))
                {
                    binding.AddRoutedHandler(command, handler);
                }
                else
                {
                    binding = new NormevexCommandBinding();
                    binding.CreateAndRegisterCommandBinding(command, handler, canExecute ?? ((id, o, e) => e.CanExecute = true));
                    Shell.Commands.AddNormevexCommandBinding(binding, command);
                }
            }
        }

        public static void RemoveApplicationCommandBinding(RoutedUICommand command, Action<Guid, object> handler)
        {
            lock (Shell.Commands)
            {
                NormevexCommandBinding binding;
                if (Shell.Commands.NormevexCommandBindings.TryGetValue(command, out binding))
                {
                    binding.RemoveRoutedHandler(handler);
                }
            }
        }

        /// <summary>
        /// Gives <paramref name="element"/> the application command bindings as its own, for
        /// windows that route commands before the class bindings see them.
        /// </summary>
        public static void ApplyCommandBindings(UIElement element)
        {
            lock (Shell.Commands)
            {
                foreach (var binding in Shell.Commands.NormevexCommandBindings.Values)
                {
                    if (!element.CommandBindings.Contains(binding.CommandBinding))
                    {
                        element.CommandBindings.Add(binding.CommandBinding);
                    }
                }
            }
        }

        /// <summary>
        /// Queues <paramref name="command"/> for its handlers on the UI thread.
        /// </summary>
        public static void RaiseCommandHandlers(RoutedUICommand command, object parameter = null)
        {
            if (uiDispatcher != null)
            {
                BeginUpdate(() => Execute(command, parameter, Guid.Empty));
            }
        }

        /// <summary>
        /// Queues the NormevexCommands command of that name for its handlers, for callers that also
        /// run where WPF does not load (the service): the command is looked up only when there is
        /// a UI dispatcher.
        /// </summary>
        public static void RaiseNamedCommandHandlers(string commandName, object parameter)
        {
            if (uiDispatcher != null)
            {
                RaiseNamedCommand(commandName, parameter);
            }
        }

        private static void RaiseNamedCommand(string commandName, object parameter)
        {
            RaiseCommandHandlers((RoutedUICommand)typeof(NormevexCommands).GetField(commandName).GetValue(null), parameter);
        }

        /// <summary>
        /// Runs the handlers of <paramref name="command"/> now, on the calling (UI) thread.
        /// </summary>
        public static void RaiseCommandHandlersSync(RoutedUICommand command, object parameter)
        {
            if (uiDispatcher != null)
            {
                Execute(command, parameter, Guid.Empty);
            }
        }

        /// <summary>
        /// Runs the handlers of <paramref name="command"/> on the UI thread and waits for them.
        /// </summary>
        public static void ExecuteCommandUI(RoutedUICommand command, object parameter)
        {
            if (uiDispatcher != null)
            {
                Update(() => Execute(command, parameter, Guid.Empty));
            }
        }

        /// <summary>
        /// Queues <paramref name="command"/> with its handlers seeing <paramref name="ownerId"/> as
        /// the command owner.
        /// </summary>
        public static void RaiseExternalCommand(RoutedUICommand command, Guid ownerId, object parameter)
        {
            if (uiDispatcher != null)
            {
                BeginUpdate(() => Execute(command, parameter, ownerId));
            }
        }

        /// <summary>
        /// True when the next command execution is to be swallowed.
        /// </summary>
        public static bool BlockCommands()
        {
            return blockNext;
        }

        public static void ResetBlock(RoutedUICommand command)
        {
            blockNext = false;
        }

        private static void Execute(RoutedUICommand command, object parameter, Guid ownerId)
        {
            var previous = CommandOwnerId;
            CommandOwnerId = ownerId;
            try
            {
                command.Execute(parameter, MainControl);
            }
            finally
            {
                CommandOwnerId = previous;
            }
        }

        #endregion

        #region Grid

        /// <summary>
        /// Makes <paramref name="item"/> the current grid item and tells the listeners.
        /// </summary>
        public static void SetGridItem(Record item)
        {
            CurrentGridItem = item;
            GridItemChanged?.Invoke();
        }

        #endregion

        #region Single instance

        /// <summary>
        /// True when another instance holding the mutex <paramref name="appName"/> is running; its
        /// main window (the one titled <paramref name="title"/>, when given) is then brought to
        /// the front, maximized when <paramref name="maximize"/> is set.
        /// </summary>
        public static bool BringToFront(string title, string appName, bool maximize)
        {
            Mutex mutex;
            if (!Mutex.TryOpenExisting(appName, out mutex))
            {
                return false;
            }

            mutex.Dispose();

            using (var current = Process.GetCurrentProcess())
            {
                var other = Process.GetProcessesByName(current.ProcessName)
                    .FirstOrDefault(p => p.Id != current.Id && p.MainWindowHandle != IntPtr.Zero
                        && (string.IsNullOrEmpty(title) || p.MainWindowTitle == title));
                if (other != null)
                {
                    ShowWindow(other.MainWindowHandle, maximize ? ShowMaximized : Restore);
                    SetForegroundWindow(other.MainWindowHandle);
                }
            }

            return true;
        }

        private const int Restore = 9;

        private const int ShowMaximized = 3;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int command);

        #endregion

        #region Nested types

        /// <summary>
        /// Message boxes with the button and icon before the caption.
        /// </summary>
        public class MessageBoxService
        {
            public MessageBoxResult Show(Window owner, string text, MessageBoxButton button, MessageBoxImage icon, string caption = "")
            {
                return owner != null && owner.IsLoaded
                    ? System.Windows.MessageBox.Show(owner, text, caption, button, icon)
                    : System.Windows.MessageBox.Show(text, caption, button, icon);
            }
        }

        /// <summary>
        /// The WPF state, kept apart so UI loads where WPF does not (services, tests).
        /// </summary>
        private static class Shell
        {
            public static Control MainControl;

            public static DataGrid CurrentGrid;

            public static readonly Dictionary<Type, Func<Window>> DialogTypes = new Dictionary<Type, Func<Window>>();

            public static readonly Dictionary<Type, Window> OpenDialogs = new Dictionary<Type, Window>();

            public static readonly HashSet<Window> ModalDialogs = new HashSet<Window>();

            public static readonly CommandOwner Commands = new CommandOwner();

            public static readonly MessageBoxService MessageBox = new MessageBoxService();
        }

        #endregion
    }
}
