/*
 * Starts the Prism application with a Unity container and allows only one running copy for each
 * named mutex. A later copy tries briefly to connect to a named pipe with the same id, then exits
 * before any window is built. The first copy registers the view models and dialogs, shows the main
 * window as the shell, and on exit runs the callbacks added through AddExitCallback.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using System.Windows;
using Prism.Ioc;
using TalleDex.ViewModels;
using TalleDex.Views;

namespace TalleDex
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Prism.Unity.PrismApplication
    {
        public static readonly string SingleInstanceId = "664ADA6F-4A6B-462E-82BC-4D1A2FEB4BE4";
        private Mutex mutex;
        

        protected override void OnStartup(StartupEventArgs e)
        {
            bool createdNew;
            // The mutex is owned from creation; createdNew is false when another process has
            // already made a mutex with this name.
            mutex = new Mutex(true, SingleInstanceId, out createdNew);

            if (!createdNew)    // app running
            {
                try
                {
                    using var pc = new NamedPipeClientStream(".", SingleInstanceId, PipeDirection.InOut);
                    // The timeout is 5 milliseconds, and a failed connection is swallowed so the
                    // exit still follows.
                    pc.Connect(5);
                }
                catch (Exception)
                {
                }
                Environment.Exit(0);
                return;
            }

            base.OnStartup(e);
        }
        
        protected override Window CreateShell()
        {
            return Container.Resolve<MainWindowView>();
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterSingleton<MainWindowViewModel>();
            containerRegistry.RegisterDialog<TipDialogView, TipDialogViewModel>();
            containerRegistry.RegisterDialog<PasswordDialogView, PasswordDialogViewModel>();
        }

        private readonly LinkedList<Action> exitCallbacks = new LinkedList<Action>();
        
        public void AddExitCallback(Action callback)
        {
            exitCallbacks.AddLast(callback);
        }
        
        protected override void OnExit(ExitEventArgs e)
        {
            foreach (var callback in exitCallbacks)
            {
                // Callbacks run in the order they were added; one that throws stops the rest and
                // base.OnExit.
                callback();
            }
            base.OnExit(e);
        }
    }
}
