/*
 * Self-update window. On load, a background task clears leftovers from earlier updates, reads a
 * JSON manifest and compares its version with App.Version. It then downloads the package, checks
 * its SHA-256 against the manifest and extracts it into Temp. Next it swaps the files beside the
 * entry assembly, keeping renamed .old copies, starts a new instance with the restart argument and
 * shuts down. The task changes the UI only through the write-only _progression, _status and _error
 * properties, which post to the scheduler captured in the constructor. The static DeleteTemp and
 * CheckUpdates work without the window.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;

namespace Caldania.SmartCardMaganer
{
    /// <summary>
    /// Update manager window
    /// </summary>
    public partial class UpdateManager : Window
    {

        #region Task management

        // TaskScheduler
        TaskScheduler _taskScheduler;

        #endregion

        #region Update

        /// <summary>
        /// Write-only setters let the background task update the UI; each assignment is queued on
        /// the UI scheduler, not applied at once.
        /// </summary>
        int _progression { set { executeOnApp(() => { Progress.Value = value; }); } }

        string _status { set { executeOnApp(() => { Status.Text = value; }); } }

        /// <summary>
        /// End state for errors: fills the bar, shows the text and reveals the close button. It is
        /// also used for the already-up-to-date message.
        /// </summary>
        string _error { set { _progression = 100; _status = value; executeOnApp(() => { CloseButton.Visibility = Visibility.Visible; }); } }

        /// <summary>
        /// The entry assembly location sets the install directory that every update path is built
        /// from.
        /// </summary>
        static string _mainLocation { get { return Assembly.GetEntryAssembly().Location; } }

        static string _mainDirectory { get { return Path.GetDirectoryName(_mainLocation); } }
        #endregion

        #region Task methods
        void executeOnApp(Action action)
        {
            // Queues the action on the scheduler captured in the constructor and returns without
            // waiting for it to run.
            Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, _taskScheduler);
        }

        /// <summary>
        /// Scarica il contenuto da un indirizzo
        /// </summary>
        /// <param name="url">indirizzo</param>
        /// <returns></returns>
        byte[] readData(string url)
        {
            // The suffix taken from the current time makes every request URL different, so a
            // cached response is not reused.
            using (WebClient client = new WebClient())
                return client.DownloadData(url + "?_=" + DateTime.Now.ToBinary());
        }

        /// <summary>
        /// Scarica il contenuto da un indirizzo sotto forma di stringa
        /// </summary>
        /// <param name="url">indirizzo</param>
        /// <returns></returns>
        static string readDataString(string url)
        {
            // Text counterpart used for the manifest; it is static so CheckUpdates can call it
            // without a window.
            using (WebClient client = new WebClient())
                return client.DownloadString(url + "?_=" + DateTime.Now.ToBinary());
        }
        #endregion

        #region Public Init
        public UpdateManager()
        {
            InitializeComponent();
            // Must run on the UI thread, because this scheduler is what executeOnApp posts to.
            _taskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            // The update starts only after the window has loaded.
            Loaded += UpdateManager_Loaded;
        }

        /// <summary>
        /// Removes Temp and whatever earlier updates left behind. Each *.old file and *_v_* folder
        /// is deleted in its own try, so one item that cannot be deleted does not stop the rest.
        /// </summary>
        public static void DeleteTemp()
        {
            string mainDirectory = UpdateManager._mainDirectory;

            // Pulizia temp
            if (Directory.Exists(Path.Combine(mainDirectory, "Temp")))
                Directory.Delete(Path.Combine(mainDirectory, "Temp"), true);

            // Clean up from previous updates
            foreach (string s in Directory.GetFiles(mainDirectory, "*.old", SearchOption.AllDirectories))
                try { File.Delete(s); } catch { }

            // Clean up from previous updates
            foreach (string s in Directory.GetDirectories(mainDirectory, "*_v_*", SearchOption.AllDirectories))
                try { Directory.Delete(s, true); } catch { }
        }

        /// <summary>
        /// Returns true only when a manifest was read and its version is strictly higher; any
        /// download or parse error gives false. Version compares each part as a number, so 1.10.0
        /// is newer than 1.9.0.
        /// </summary>
        public static bool CheckUpdates()
        {

            // Verifiche update
            UpdateManifest manifest = null;
            try { manifest = new JavaScriptSerializer().Deserialize<UpdateManifest>(readDataString(Configuration.Instance.UpdateManifest)); } catch { }

            return manifest != null && new Version(manifest.Version) > new Version(App.Version);
        }
        #endregion

        /// <summary>
        /// Updater
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void UpdateManager_Loaded(object sender, RoutedEventArgs e)
        {
            /// Verifica aggiornamenti
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Thread.Sleep(1000);

                    // Clean up
                    UpdateManager.DeleteTemp();

                    string mainDirectory = UpdateManager._mainDirectory;

                    // Verifiche update
                    UpdateManifest manifest = null;
                    // A manifest failure ends the task here with an error message; success moves
                    // the bar to 2.
                    try { manifest = new JavaScriptSerializer().Deserialize<UpdateManifest>(readDataString(Configuration.Instance.UpdateManifest));_progression = 2; }
                    catch (Exception ex) { _error = "Impossibile verificare la presenza di aggiornamenti: " + ex.Message + "."; return; }

                    // An equal or older manifest version leaves the files alone and reports
                    // through _error, so the close button appears.
                    if (new Version(manifest.Version) <= new Version(App.Version))
                    {
                        _error = "Il sistema risulta già aggiornato.";
                    }
                    else
                    {
                        _status = "Scaricamento pacchetto...";

                        // Scarica il pacchetto di update e lo confronta con lo SHA-256 del manifesto
                        byte[] pack = readData(Configuration.Instance.UpdatePakage);
                        // The hash is formatted as dash-separated hex pairs. Removing the dashes
                        // gives 64 hex characters, compared with the manifest ignoring case. A
                        // mismatch throws to the outer catch before anything is written to Temp.
                        if (!BitConverter.ToString(SHA256.Create().ComputeHash(pack)).Replace("-", "").Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new Exception("il pacchetto scaricato non corrisponde al manifesto");
                        // DeleteTemp removed Temp above, so it is created again before the package
                        // is saved.
                        Directory.CreateDirectory(Path.Combine(mainDirectory, "Temp"));
                        File.WriteAllBytes(Path.Combine(mainDirectory, @"Temp\pack.zip"), pack);

                        _status = "Estrazione pacchetto..";
                        _progression = 50;

                        // Estrae il pacchetto di update
                        new FastZip().ExtractZip(Path.Combine(mainDirectory, @"Temp\pack.zip"), Path.Combine(mainDirectory, @"Temp"), null);

                        // Elimina il pacchetto temporaneo
                        File.Delete(Path.Combine(mainDirectory, @"Temp\pack.zip"));

                        _status = "Copia dei file...";
                        _progression = 60;

                        // Sostituisce i file esistenti ed esegue il backup
                        foreach (string file in Directory.GetFiles(Path.Combine(mainDirectory, "Temp")))
                        {
                            // Only the top-level files of the extracted package are copied;
                            // subfolders inside Temp are not.
                            if (File.Exists(Path.Combine(mainDirectory, Path.GetFileName(file))))
                            {
                                // An existing file is renamed rather than overwritten, which lets
                                // a file in use, such as the running executable, be replaced.
                                // Foo.dll becomes Foo.dll_ plus a 14-digit timestamp plus .old,
                                // and DeleteTemp removes it on a later run.
                                File.Move(Path.Combine(mainDirectory, Path.GetFileName(file)), Path.Combine(mainDirectory, Path.GetFileName(file)) + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".old");
                            }

                            // File.Copy does not overwrite here; this works because any existing
                            // target was renamed just above.
                            File.Copy(file, Path.Combine(mainDirectory, Path.GetFileName(file)));
                        }

                        _status = "Pulizia...";
                        _progression = 95;

                        // Pulizia temp
                        Directory.Delete(Path.Combine(mainDirectory, "Temp"), true);

                        // After the final status, a new process of the entry assembly starts with
                        // the restart argument, and the current application is shut down through
                        // the UI scheduler.
                        _status = "Riavvio";
                        _progression = 100;

                        // riavvia
                        Process.Start(new ProcessStartInfo() { FileName = Assembly.GetEntryAssembly().Location, Arguments = "restart" });

                        // chiude
                        executeOnApp(() => { Application.Current.Shutdown(); });
                    }
                }
                catch (Exception ex) { _error = "Impossibile aggiornare il sistema: " + ex.Message + "."; }
            });
        }

        /// <summary>
        /// The close button is shown by _error, giving a way out after a failure or an up-to-date
        /// result.
        /// </summary>
        void CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
