/*
 * Starts the updater: the constructor hooks three global exception sources, and OnStartup turns
 * the command-line arguments into UpdaterArgs, builds the view model and shows the main window
 * bound to it. Each handler appends to the startup log through UpdaterLogger, using the view
 * model's log directory once it has been assigned. Only the dispatcher handler also shows the
 * error in the window and marks it handled, which keeps the process running.
 */
using Zalrorix.LauncherUpdater.Models;
using Zalrorix.LauncherUpdater.Services;
using Zalrorix.LauncherUpdater.ViewModels;
using Zalrorix.LauncherUpdater.Views;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Zalrorix.LauncherUpdater
{
    public partial class App : Application
    {
        // Kept for the exception handlers, which may run off the UI thread that owns MainWindow.
        private MainWindowViewModel mainViewModel;

        public App()
        {
            // Hooked in the constructor so all three handlers are in place before OnStartup runs
            // any updater code.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            UpdaterArgs args = UpdaterArgs.Parse(e.Args);
            MainWindowViewModel viewModel = new MainWindowViewModel(args);
            mainViewModel = viewModel;
            MainWindow mainWindow = new MainWindow { DataContext = viewModel };

            MainWindow = mainWindow;
            mainWindow.Show();
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            UpdaterLogger.Write(GetLogDirectory(), "WPF Dispatcher 未处理异常", e.Exception);
            // Read from MainWindow rather than the field, so while MainWindow is still unset this
            // is null and the exception stays unhandled.
            MainWindowViewModel viewModel = MainWindow?.DataContext as MainWindowViewModel;

            if (viewModel != null)
            {
                viewModel.ShowError("更新器发生未处理异常：" + e.Exception.Message);
                e.Handled = true;
                return;
            }
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception exception = e.ExceptionObject as Exception;

            if (exception != null)
            {
                UpdaterLogger.Write(GetLogDirectory(), "AppDomain 未处理异常", exception);
            }
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            UpdaterLogger.Write(GetLogDirectory(), "未观察到的任务异常", e.Exception);
            // Marking it observed stops the unobserved task exception from escalating on runtimes
            // configured to throw for them.
            e.SetObserved();
        }

        private string GetLogDirectory()
        {
            // Null until OnStartup assigns the view model, or when parsing produced no
            // UpdaterArgs; UpdaterLogger then falls back to its default directory.
            return mainViewModel?.LogDirectory;
        }
    }
}
