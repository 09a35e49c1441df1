// Stand-in for WinScardNet's CardNative (PC/SC reader access; the reader is a device and the package
// is not served). Readers and the ATR of the card in each come from the text file that the
// environment variable WINSCARD_READERS names, one "reader name=ATR" a line (nothing after '=': no card).
// The events fire when that file changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WinScardNet
{
    public enum SCOPE : uint { User = 0 }

    public enum WinError : uint
    {
        SUCCESS = 0x0,
        SCARD_E_NO_SMARTCARD = 0x8010000C
    }

    public delegate void CardEventHandler();

    public class CardNative
    {
        public event CardEventHandler OnCardInserted;
        public event CardEventHandler OnCardRemoved;
        public event EventHandler OnReaderChanged;

        private FileSystemWatcher watcher;
        private Dictionary<string, string> lastReaders = new Dictionary<string, string>();
        private bool readerEvents;
        private string cardEventsReader;

        private static Dictionary<string, string> ReadReaders()
        {
            var path = Environment.GetEnvironmentVariable("WINSCARD_READERS");
            var readers = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return readers;
            // read while whoever changes the file may still hold it open
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                foreach (var line in reader.ReadToEnd().Split('\n').Where(l => l.Contains("=")))
                    readers[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return readers;
        }

        /// <summary>
        /// Both context calls are empty and the scope is ignored, unlike the real class, which
        /// establishes a PC/SC context through SCardEstablishContext.
        /// </summary>
        public void EstablishContext(SCOPE scope) { }

        public void ReleaseContext() { }

        public List<string> ListReaders() => ReadReaders().Keys.ToList();

        public uint ReadATR(string reader, ref string atr)
        {
            if (!ReadReaders().TryGetValue(reader, out var value) || value.Length == 0)
                return (uint)WinError.SCARD_E_NO_SMARTCARD;
            atr = value;
            return (uint)WinError.SUCCESS;
        }

        public void StartReaderEvents()
        {
            readerEvents = true;
            Watch();
        }

        public void StopReaderEvents() => readerEvents = false;

        public void StartCardEvents(string reader)
        {
            cardEventsReader = reader;
            Watch();
        }

        public void StopCardEvents() => cardEventsReader = null;

        private void Watch()
        {
            var path = Environment.GetEnvironmentVariable("WINSCARD_READERS");
            if (watcher != null || string.IsNullOrEmpty(path)) return;
            lastReaders = ReadReaders();
            path = Path.GetFullPath(path);
            watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
            watcher.Changed += (s, e) => FileChanged();
            watcher.Created += (s, e) => FileChanged();
            watcher.Renamed += (s, e) => FileChanged();
            watcher.EnableRaisingEvents = true;
        }

        private void FileChanged()
        {
            lock (this)
            {
                var before = lastReaders;
                lastReaders = ReadReaders();
                if (readerEvents && !before.Keys.OrderBy(k => k).SequenceEqual(lastReaders.Keys.OrderBy(k => k)))
                    OnReaderChanged?.Invoke(this, EventArgs.Empty);
                if (cardEventsReader == null) return;
                before.TryGetValue(cardEventsReader, out var atrBefore);
                lastReaders.TryGetValue(cardEventsReader, out var atrNow);
                if (string.IsNullOrEmpty(atrNow) && !string.IsNullOrEmpty(atrBefore))
                    OnCardRemoved?.Invoke();
                else if (!string.IsNullOrEmpty(atrNow) && atrNow != atrBefore)
                    OnCardInserted?.Invoke();
            }
        }
    }
}
