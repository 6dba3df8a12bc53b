/*
 * Starts the tool by wiring crash handlers, creating the view model over the real native wrapper
 * and showing the main window bound to it.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace SetupEnv
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Any unhandled exception on any thread shows its full text and ends the process with
            // exit code -1.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                var ex = args.ExceptionObject as Exception;
                MessageBox.Show($"予期せぬエラーが発生しました：{Environment.NewLine}{ex}", "エラー");
                Environment.Exit(-1);
            };

            var vm = new MainViewModel(new NativeWrapper());

            var main = new MainWindow
            {
                DataContext = vm
            };
            main.Show();
        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show($"予期せぬエラーが発生しました：{Environment.NewLine}{e.Exception}", "エラー");
            Environment.Exit(-1);
        }
    }
}
