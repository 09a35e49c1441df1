/*
 * Entry point. It configures log4net from the application config and tries a self-update, exiting
 * if the updater window ran. Otherwise it serves the local HTTP service, with SCMActionRouter
 * handling its calls, until Ctrl+C; it then closes the listener and calls ATRUtils.Exit.
 */
using Caldania.DigitalSignature;
using Caldania.SmartCardMaganer.SCMActions;
using log4net;
using log4net.Config;
using System;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace Caldania.SmartCardMaganer
{
    /// <summary>
    /// Avvio di SmartCardManager: aggiornamento, poi il servizio chiamato dalla pagina del portale
    /// </summary>
    public static class App
    {
        public static string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public static readonly ILog Logger = LogManager.GetLogger(typeof(App));

        /// <summary>
        /// WPF's Application and windows need an STA thread, and Update may create both on this
        /// thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            XmlConfigurator.Configure();
            Logger.Info($"SmartCardManager {Version} avviato");
            try
            {
                // A true result means the updater window has already run to completion, so the
                // service is never started in that process.
                if (Update()) return;
            }
            catch (Exception ex)
            {
                // senza WPF (Mono) la verifica degli aggiornamenti non è possibile
                Logger.Error(ex);
            }

            // Reading Port happens outside any try, so a missing or non-numeric setting ends
            // startup with an exception.
            var manager = new SCMManager(Configuration.Instance.Port);
            SCMActionRouter.Init(manager);
            var stop = new ManualResetEvent(false);
            // Cancelling the key press keeps the process alive, so the main thread wakes from
            // WaitOne and the finally block can stop the listener.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            try
            {
                manager.Start();
                Logger.Info($"In ascolto sulla porta {Configuration.Instance.Port}");
                stop.WaitOne();
            }
            finally
            {
                manager.Stop();
                ATRUtils.Exit();
            }
        }

        /// <summary>
        /// Se c'è una versione nuova la finestra UpdateManager la installa e riavvia il programma
        /// </summary>
        private static bool Update()
        {
            UpdateManager.DeleteTemp();
            if (!UpdateManager.CheckUpdates()) return false;

            // Run blocks until the WPF application shuts down, which is what makes Update return
            // only after the updater is done.
            var application = new Application();
            application.Startup += ShowUpdateManager;
            application.Run();
            return true;
        }

        private static void ShowUpdateManager(object sender, StartupEventArgs e)
        {
            new UpdateManager().Show();
        }
    }
}
