/*
 * At startup, applies the saved language to the UI thread's culture and hooks two global exception
 * handlers that report errors in a message box. At exit, it saves configuration through the shared
 * ConfigService instance.
 */
using System;
using System.Windows.Threading;
using TELDALIO.Client.Services;

namespace TELDALIO.Client
{
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);

            // 恢复保存的语言
            var savedLang = ConfigService.Instance.Language;
            // An empty or missing setting leaves the system culture in place. An unrecognised
            // culture name throws and is ignored by the empty catch, so startup continues.
            if (!string.IsNullOrEmpty(savedLang))
            {
                try
                {
                    var culture = new System.Globalization.CultureInfo(savedLang);
                    System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
                    System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                }
                catch { }
            }

            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                var ex = args.ExceptionObject as Exception;
                System.Windows.MessageBox.Show($"发生未处理的异常:\n{ex?.Message}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            };

            this.DispatcherUnhandledException += (s, args) =>
            {
                System.Windows.MessageBox.Show($"发生UI异常:\n{args.Exception.Message}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                // Marking the exception handled keeps the application running after a UI-thread
                // error; the domain-level handler above can only report the error, not prevent
                // termination.
                args.Handled = true;
            };
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            ConfigService.Instance.Save();
            base.OnExit(e);
        }
    }
}
