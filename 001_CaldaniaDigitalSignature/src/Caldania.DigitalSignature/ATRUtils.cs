/*
 * Finds the PKCS#11 library file that fits the smart card in a reader. The static constructor
 * builds three tables that map ATR patterns to DLL names: one is filled by AddPrivateATRMapping
 * and two are parsed from embedded resources. It also connects its own reader and card events to a
 * recheck flag. GetATRs reads ATRs through a shared CardNative instance and caches them.
 * GetPkcs11DllPath takes the first ATR, lets getPKCS11 match it against the tables in order, and
 * searches each candidate DLL name in PATH, the Dike folders and the drive-letter folders. Any
 * reader or card event makes the next ATR read go back to the hardware.
 */
using Net.Sf.Pkcs11;
using Net.Sf.Pkcs11.Objects;
using Net.Sf.Pkcs11.Wrapper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using WinScardNet;

namespace Caldania.DigitalSignature
{
    public class ATRUtils
    {
        #region TTL Timeout per ATR Retrieve
        /// <summary>
        /// Maximum age, in seconds, of the cached ATR list before GetATRs reads the readers again.
        /// </summary>
        private const int ATR_RETRIEVE_TIMEOUT = 30; // 30 secondi
        #endregion

        #region Maps ATR-DLLName
        /// <summary>
        /// ATR patterns registered through AddPrivateATRMapping. getPKCS11 checks this table before
        /// the two resource-built tables, so a private mapping wins over them for the same ATR.
        /// </summary>
        private static readonly Dictionary<string, List<string>> mapATRPrivate = new Dictionary<string, List<string>>();
        /// <summary>
        /// Appends dllName to the list for atrPattern and creates the list on first use; adding the
        /// same name twice keeps both entries. The pattern is stored as given and is not
        /// upper-cased like the resource tables. AtrCompare compares characters exactly, so the
        /// case of the pattern must match the ATR text returned by the reader. A '_' in the pattern
        /// acts as a one-character wildcard.
        /// </summary>
        public static void AddPrivateATRMapping(string atrPattern, string dllName)
        {
            if (!mapATRPrivate.ContainsKey(atrPattern))
            {
                mapATRPrivate[atrPattern] = new List<string>();
            }
            mapATRPrivate[atrPattern].Add(dllName);
        }


        /// <summary>
        /// Filled from the ATR resource with one entry per INI section that has both an ATR and a
        /// WIN.LIB key, keyed by the upper-cased ATR.
        /// </summary>
        private static readonly Dictionary<string, List<string>> mapATRDike = new Dictionary<string, List<string>>();
        /// <summary>
        /// Filled from the pkcs11devices resource. It maps each card ATR pattern to DLL file names,
        /// each being a lib block's p11lib value plus ".dll", for that card's lib and backuplib IDs
        /// in file order.
        /// </summary>
        private static readonly Dictionary<string, List<string>> mapATRFileProtector = new Dictionary<string, List<string>>();
        #endregion

        #region Obj Zone

        /// <summary>
        /// Temporary record for one lib.N block of the pkcs11devices resource, used only inside the
        /// static constructor.
        /// </summary>
        private class LIBINFO
        {
            public int Index { get; set; }
            public string LibID { get; set; }
            public string LibName { get; set; }
            public string dllName { get; set; }
        }

        /// <summary>
        /// Temporary record for one card.N block; LibIDs collects the lib and backuplib IDs in the
        /// order they appear.
        /// </summary>
        private class CARDINFO
        {
            public int Index { get; set; }
            public string ATR { get; set; }
            public List<string> LibIDs { get; set; } = new List<string>();
        }
        #endregion

        #region SCARD Events & _CachedATRs Cache
        /// <summary>
        /// Read once at type initialisation, so SearchForDllInSystemPath does not see PATH changes
        /// made later in the process.
        /// </summary>
        private static string SystemPath = Environment.GetEnvironmentVariable("PATH");
        private static DateTime _lastTimeStampATR = DateTime.MinValue;
        private static List<string> _lastATRListCached = new List<string>();
        /// <summary>
        /// Set by reader and card events (see the static constructor) so that GetATRs re-reads
        /// before the timeout expires. It is cleared only after a read returns at least one ATR.
        /// </summary>
        private static bool _NeedRecheckATR = true;
        /// <summary>
        /// Created lazily by CardNativeInstance and shared by every read and event subscription.
        /// </summary>
        private static CardNative _instance = null;

        /// <summary>
        /// Static events raised with a null sender when the CardNative instance reports a card
        /// insertion or removal, or a reader change. PKCS11Utils subscribes to both to invalidate
        /// its certificate cache.
        /// </summary>
        public static event EventHandler CardChangeEvent = null;
        public static event EventHandler ReaderChangeEvent = null;

        private static void OnReaderChanged()
        {
            ReaderChangeEvent?.Invoke(null, EventArgs.Empty);
        }

        private static void OnCardChange()
        {
            CardChangeEvent?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Handlers attached to the CardNative instance. They log the event and forward it to the
        /// public static events, whose subscribers set the recheck and reload flags.
        /// </summary>
        private static void _instance_OnReaderChanged(object sender, EventArgs e)
        {
            Utils.Logger.Info("Reader Changed event...");
            OnReaderChanged();
        }

        private static void _instance_OnCardRemoved()
        {
            Utils.Logger.Info("CardRemoved event...");
            OnCardChange();
        }

        private static void _instance_OnCardInserted()
        {
            Utils.Logger.Info("CardInserted event...");
            OnCardChange();
        }

        /// <summary>
        /// Creates the CardNative on first access and subscribes the three handlers once. Every
        /// later access returns the same instance, with its events already forwarded to
        /// CardChangeEvent and ReaderChangeEvent.
        /// </summary>
        public static CardNative CardNativeInstance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CardNative();
                    _instance.OnCardInserted += _instance_OnCardInserted;
                    _instance.OnCardRemoved += _instance_OnCardRemoved;
                    _instance.OnReaderChanged += _instance_OnReaderChanged;
                }
                return _instance;
            }
        }

        /// <summary>
        /// Stops card and reader event monitoring on the shared instance, and does nothing if
        /// CardNativeInstance was never accessed. The instance itself is kept, and a later _getATRs
        /// call starts reader events again.
        /// </summary>
        public static void Exit()
        {
            if (_instance != null)
            {
                _instance.StopCardEvents();
                _instance.StopReaderEvents();
            }
        }
        #endregion

        #region static ctor
        /// <summary>
        /// Runs before ATRUtils is first used. It sets the recheck flag to follow the events,
        /// registers the built-in private mapping, then builds mapATRDike and mapATRFileProtector
        /// from the embedded resources.
        /// </summary>
        static ATRUtils()
        {
            ATRUtils.ReaderChangeEvent += (s, e) =>
            {
                _NeedRecheckATR = true;
            };
            ATRUtils.CardChangeEvent += (s, e) =>
            {
                _NeedRecheckATR = true;
            };

            AddPrivateATRMapping("3BFF1800008131FE55006B02090703010101434E5310318066", "bit4p11.dll");
            INIFile.INIFile iniFile = new INIFile.INIFile(new MemoryStream(Properties.Resources.ATR));
            foreach (INIFile.Section sec in iniFile.Sections)
            {
                INIFile.Key atr = sec.FindKey("ATR");
                INIFile.Key key = sec.FindKey("WIN.LIB");
                if (atr != null && key != null)
                    mapATRDike.AddToList(atr.Value.ToUpper(), key.Value);
            }
            using (StreamReader reader = new StreamReader(new MemoryStream(Properties.Resources.pkcs11devices)))
            {
                Dictionary<string, LIBINFO> dictTempLibs = new Dictionary<string, LIBINFO>();
                Dictionary<string, CARDINFO> dictTempCards = new Dictionary<string, CARDINFO>();
                // Expected lines are lib.N.field=value or card.N.field=value. The field group is
                // greedy, so when the value itself contains '=', the split happens at the last
                // '='.
                var regexLib = new Regex("lib\\.([0-9]+)\\.(.*)=(.*)");
                var regexCard = new Regex("card\\.([0-9]+)\\.(.*)=(.*)");
                int maxLibIndex = 0;
                int maxCardIndex = 0;

                LIBINFO libInfoCurrent = null;
                CARDINFO cardInfoCurrent = null;
                while (true)
                {
                    var line = reader.ReadLine();
                    // A null from ReadLine marks the end of the resource; lines starting with '#'
                    // are skipped as comments.
                    if (line == null) break;
                    if (!line.StartsWith("#"))
                    {
                        var match = regexLib.Match(line);
                        if (match.Success)
                        {

                            var index = Convert.ToInt32(match.Groups[1].Value);
                            // A new record starts only when N is higher than any index seen so
                            // far, so a block must be contiguous and indices must ascend. A line
                            // with a lower or repeated index updates the current record. Example:
                            // lib.1.ID, lib.1.p11lib, lib.2.ID gives two records, and a later
                            // lib.1 line would change record 2.
                            if (index > maxLibIndex)
                            {
                                libInfoCurrent = new LIBINFO()
                                {
                                    Index = index
                                };
                                maxLibIndex = index;
                            }

                            // Only ID and p11lib are kept. The record is indexed by ID as soon as
                            // its ID line is seen, and a later p11lib line fills the same object.
                            // A repeated ID replaces the earlier record.
                            if (match.Groups[2].Value == "ID")
                            {
                                libInfoCurrent.LibID = match.Groups[3].Value;
                                dictTempLibs[libInfoCurrent.LibID] = libInfoCurrent;
                            }
                            else if (match.Groups[2].Value == "p11lib")
                            {
                                libInfoCurrent.dllName = match.Groups[3].Value;
                            }

                            continue;
                        }
                        var matchCard = regexCard.Match(line);
                        if (matchCard.Success)
                        {
                            var indexCard = Convert.ToInt32(matchCard.Groups[1].Value);
                            if (indexCard > maxCardIndex)
                            {
                                cardInfoCurrent = new CARDINFO()
                                {
                                    Index = indexCard
                                };
                                maxCardIndex = indexCard;
                            }
                            if (matchCard.Groups[2].Value == "ATR")
                            {
                                // Normalises the ATR by removing colons, turning '..' into the
                                // '__' wildcard that AtrCompare skips, then applying ReplaceRange
                                // and upper-casing. Example before ReplaceRange: 3B:..:FF becomes
                                // 3B__FF. A repeated ATR replaces the earlier card record.
                                cardInfoCurrent.ATR = matchCard.Groups[3].Value.Replace(":", "").Replace("..", "__").ReplaceRange().ToUpper();
                                dictTempCards[cardInfoCurrent.ATR] = cardInfoCurrent;
                            }
                            else if (matchCard.Groups[2].Value == "lib")
                            {
                                cardInfoCurrent.LibIDs.Add(matchCard.Groups[3].Value);
                            }
                            else if (matchCard.Groups[2].Value == "backuplib")
                            {
                                // backuplib holds a ';'-separated list. Blank items are dropped,
                                // each ID is trimmed, and the IDs are appended in line order.
                                cardInfoCurrent.LibIDs.AddRange(matchCard.Groups[3].Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
                            }
                            continue;
                        }
                    }
                }
                // Resolves each card's lib IDs to DLL names only after the whole file is read, so
                // lib blocks may appear after the cards that use them. IDs with no matching lib
                // block are skipped.
                foreach (var atr in dictTempCards.Keys)
                {
                    foreach (var lib in dictTempCards[atr].LibIDs)
                    {
                        if (dictTempLibs.ContainsKey(lib))
                        {
                            var inf = dictTempLibs[lib];
                            mapATRFileProtector.AddToList(atr, inf.dllName + ".dll");
                        }
                    }
                }
            }
        }
        #endregion

        #region get ATR normalized, but useless

        /// <summary>
        /// Returns the cached list unless it is empty, older than ATR_RETRIEVE_TIMEOUT or flagged
        /// by an event; otherwise it reads the readers again. The flag is cleared only on a
        /// non-empty result, so with no card present every call reads the hardware. With a card
        /// present, a call 10 s after the last read returns the cache, and one 31 s after reads
        /// again. Callers get the cached list instance itself.
        /// </summary>
        public static List<string> GetATRs()
        {
            if (_lastATRListCached.Count == 0 || (DateTime.Now.Subtract(_lastTimeStampATR).TotalSeconds > ATR_RETRIEVE_TIMEOUT || _NeedRecheckATR))
            {
                _lastATRListCached = _getATRs();
                _lastTimeStampATR = DateTime.Now;
                if (_lastATRListCached.Count > 0)
                {
                    _NeedRecheckATR = false;
                }
            }
            return _lastATRListCached;
        }

        /// <summary>
        /// Opens a user-scope context, reads the ATR of each listed reader and collects the
        /// successful ones in reader order. Failures and exceptions for one reader are logged and
        /// the loop moves on. The context is released even if listing throws, and reader event
        /// monitoring is started first.
        /// </summary>
        private static List<string> _getATRs()
        {
            string atr = null;
            CardNativeInstance.StartReaderEvents();
            var retVal = new List<string>();
            try
            {
                CardNativeInstance.EstablishContext(WinScardNet.SCOPE.User);
                // Readers whose name contains the filtered text are excluded before any ATR is
                // read.
                var ls = (from r in CardNativeInstance.ListReaders() where !r.Contains("Windows Hello") select r).ToList();

                if (ls != null)
                {
                    int readerCount = 0;
                    foreach (string _readerName in ls)
                    {
                        Utils.Logger.Info($"lettore n.{++readerCount}: {_readerName}");
                        try
                        {

                            // The same atr variable is passed by ref for every reader, and it is
                            // added only when ReadATR returns SUCCESS.
                            var t = CardNativeInstance.ReadATR(_readerName, ref atr);
                            if (t == (uint)WinScardNet.WinError.SUCCESS)
                            {
                                Utils.Logger.Info($"ATR: 0x{atr}");
                                retVal.Add(atr);
                            }
                            else
                            {
                                Utils.Logger.Info($"connessione fallita: {t:X}");
                            }
                        }
                        catch (Exception ex)
                        {
                            Utils.Logger.Warn(ex);
                        }
                        CardNativeInstance.StartCardEvents(ls[0]);//listino Readers e lancio evento
                    }
                }
                else
                {
                    Utils.Logger.Warn("nessun lettore trovato");
                }

            }
            finally
            {
                CardNativeInstance.ReleaseContext();
            }
            return retVal;
        }

        /// <summary>
        /// Ritorna l'ATR
        /// </summary>
        /// <returns>L'ATR normalizzato</returns>
        public static string ATR
        {
            // Yields the first ATR read, null when no reader returned one, or an empty string if
            // reading threw. getPKCS11 treats both null and empty as having no ATR.
            get
            {
                try
                {
                    var res = GetATRs();
                    if (res.Count > 0)
                        return res[0];
                    return null;
                }
                catch (Exception ex)
                {
                    Utils.Logger.Warn(ex);
                    return String.Empty;
                }
            }
        }

        #endregion

        #region ATR utility Compare
        /// <summary>
        /// Compares two ATR strings position by position and skips any position where either side
        /// has '_', so '_' is a one-character wildcard on both sides. Strings of different length
        /// are ordered by string.CompareTo instead, and getPKCS11 uses only a result of 0. Example:
        /// 3B__FF against 3B12FF gives 0, and 3B__FF against 3B12FE gives 1 at the last character.
        /// </summary>
        private static int AtrCompare(string atr1, string atr2)
        {
            if (atr1.Length != atr2.Length)
            {
                return atr1.CompareTo(atr2);
            }
            char[] vet1 = atr1.ToCharArray();
            char[] vet2 = atr2.ToCharArray();
            for (int i = 0; i < vet1.Length; i++)
            {
                if (vet1[i] == '_' || vet2[i] == '_') continue;
                if (vet1[i] < vet2[i]) return -1;
                if (vet1[i] > vet2[i]) return 1;
            }
            return 0;
        }
        #endregion

        /// <summary>
        /// Selects which folder families searchForDll tries; All tries SystemPath, BusinessKey and
        /// Dike in that order.
        /// </summary>
        public enum SearchLocation { SystemPath = 0, BusinessKey  = 1, Dike = 2, All = 3 }

        #region get DLL Path Location Ricerca in System.Path
        /// <summary>
        /// Returns the first directory, in PATH order, that exists and contains dllName, or null.
        /// Empty entries fail the Directory.Exists check and are skipped.
        /// </summary>
        public static string SearchForDllInSystemPath(string dllName)
        {
            if (!String.IsNullOrEmpty(SystemPath))
            {
                foreach (var item in SystemPath.Split(';'))
                {
                    if (Directory.Exists(item))
                    {
                        string fullPath = System.IO.Path.Combine(item, dllName);
                        if (System.IO.File.Exists(fullPath))
                        {
                            return fullPath;
                        }
                    }
                }
            }
            return null;
        }
        #endregion
        #region get DLL Path Location Ricerca in Key - forPatterns
        /// <summary>
        /// Format patterns in which {0} is a drive letter and {1} is the DLL file name.
        /// </summary>
        static List<string> ListBusinessKeyPathPatterns = new List<string>()
        {
           @"{0}:\InfoCamere\{1}",
           @"{0}:\InfoCert\{1}",
           @"{0}:\Main\{1}"
        };

        /// <summary>
        /// Tries each pattern across drive letters D to Z before moving on to the next pattern, so
        /// pattern order outranks drive order, and C is never tried. Example: the third pattern
        /// with E and x.dll gives E:\Main\x.dll. Returns null if no file exists.
        /// </summary>
        public static string SearchForDllInBusinessKey(string dllName)
        {
            foreach (var path in ListBusinessKeyPathPatterns)
            {
                for (char cc = 'D'; cc <= 'Z'; cc++)
                {
                    string targetFPath = String.Format(path, cc, dllName);
                    if (File.Exists(targetFPath))
                    {
                        return targetFPath;
                    }
                }
            }
            return null;
        }

        #endregion
        #region get DLL Path Location Ricerca in Dike
        /// <summary>
        /// {0} is replaced by the DLL file name in the SearchForDllInDike methods.
        /// </summary>
        private static string DikeInstallPathX86 { get; set; } = @"C:\Program Files (x86)\Infocert\DiKe 6\{0}";
        private static string DikeInstallPathX64 { get; set; } = @"C:\Program Files\Infocert\DiKe 6\{0}";
        /// <summary>
        /// Built at type initialisation with the current user name. The doubled braces leave a
        /// literal {0} for the later String.Format.
        /// </summary>
        private static string DikeInstallGoSignDesktop { get; set; } = $@"C:\Users\{Environment.UserName}\AppData\Local\InfoCert\GoSign Desktop\resources\app.asar.unpacked\node_modules\@ice\dike-core-js\node_modules\@ice\dike-core-win\native\{{0}}";
        private static string DikeInstallGoSign { get; set; } = $@"C:\Users\{Environment.UserName}\AppData\Local\Apps\Infocert\Dike GoSign\{{0}}";
        /// <summary>
        /// Each SearchForDllInDike method formats one fixed folder with dllName, logs the path
        /// checked, and returns it if the file exists, otherwise null.
        /// </summary>
        public static string SearchForDllInDikeX86(string dllName)
        {
            string targetFPath = String.Format(DikeInstallPathX86, dllName);
            Utils.Logger.Info("checking path: " + targetFPath);
            if (File.Exists(targetFPath))
            {
                return targetFPath;
            }
            return null;
        }

        public static string SearchForDllInDikeX64(string dllName)
        {
            string targetFPath = String.Format(DikeInstallPathX64, dllName);
            Utils.Logger.Info("checking path: " + targetFPath);
            if (File.Exists(targetFPath))
            {
                return targetFPath;
            }
            return null;
        }

        public static string SearchForDllInDikeGoSign(string dllName)
        {
            string targetFPath = String.Format(DikeInstallGoSign, dllName);
            Utils.Logger.Info("checking path: " + targetFPath);
            if (File.Exists(targetFPath))
            {
                return targetFPath;
            }
            return null;
        }

        public static string SearchForDllInDikeGoSignDesktop(string dllName)
        {
            string targetFPath = String.Format(DikeInstallGoSignDesktop, dllName);
            Utils.Logger.Info("checking path: " + targetFPath);
            if (File.Exists(targetFPath))
            {
                return targetFPath;
            }
            return null;
        }

        #endregion

        #region Search for library Dll in a location

        /// <summary>
        /// Tries the locations that location selects and returns the first file that exists. The
        /// helpers return null on a miss, and File.Exists(null) is false, so a miss falls through
        /// to the next location. Within Dike the two per-user folders come first, then the x86 and
        /// x64 program folders.
        /// </summary>
        private static FileInfo searchForDll(string dllName, SearchLocation location)
        {
            if (location == SearchLocation.SystemPath || location == SearchLocation.All)
            {
                var systemDllPath = SearchForDllInSystemPath(dllName);
                if (File.Exists(systemDllPath))
                {
                    return new FileInfo(systemDllPath);
                }
            }
            if (location == SearchLocation.BusinessKey || location == SearchLocation.All)
            {
                var chamberDllPath = SearchForDllInBusinessKey(dllName);
                if (File.Exists(chamberDllPath))
                {
                    return new FileInfo(chamberDllPath);
                }
            }
            if (location == SearchLocation.Dike || location == SearchLocation.All)
            {
                var dikeDllPath = SearchForDllInDikeGoSignDesktop(dllName);

                if (File.Exists(dikeDllPath))
                {
                    return new FileInfo(dikeDllPath);
                }
                dikeDllPath = SearchForDllInDikeGoSign(dllName);
                if (File.Exists(dikeDllPath))
                {
                    return new FileInfo(dikeDllPath);
                }

                dikeDllPath = SearchForDllInDikeX86(dllName);
                if (File.Exists(dikeDllPath))
                {
                    return new FileInfo(dikeDllPath);
                }
                dikeDllPath = SearchForDllInDikeX64(dllName);
                if (File.Exists(dikeDllPath))
                {
                    return new FileInfo(dikeDllPath);
                }
            }
            return null;
        }

        #endregion
        #region get DLL Path Location All In One method

        /// <summary>
        /// Matches atr against the private table, then mapATRDike, then mapATRFileProtector. Within
        /// a table every matching pattern is tried, and each pattern's DLL names are searched in
        /// list order. The first file found wins, so an earlier table or earlier-listed DLL beats a
        /// later one even when both exist. A null or empty atr, or no file found, returns null.
        /// </summary>
        public static FileInfo getPKCS11(string atr, SearchLocation location)
        {
            Utils.Logger.Info($"--- Search location: {location}");

            if (!String.IsNullOrEmpty(atr))
            {
                if (mapATRPrivate.Count > 0)
                {
                    Utils.Logger.Info("checking Private ATR mapping...");
                    foreach (var _atrkey in mapATRPrivate.Keys)
                    {
                        if (AtrCompare(atr, _atrkey) == 0)
                        {
                            foreach (var dllName in mapATRPrivate[_atrkey])
                            {
                                Utils.Logger.Info("checking DLL: " + dllName);
                                var finalfoundpath = searchForDll(dllName, location);
                                if (finalfoundpath != null)
                                {
                                    Utils.Logger.Info("Found in: " + finalfoundpath.FullName);
                                    return finalfoundpath;
                                }
                            }
                        }
                    }
                }
                Utils.Logger.Info("checking Dike ATR mapping...");
                foreach (var _atrkey in mapATRDike.Keys)
                {
                    if (AtrCompare(atr, _atrkey) == 0)
                    {
                        foreach (var dllName in mapATRDike[_atrkey])
                        {
                            Utils.Logger.Info("checking DLL: " + dllName);
                            var finalfoundpath = searchForDll(dllName, location);
                            if (finalfoundpath != null)
                            {
                                Utils.Logger.Info("Found in: " + finalfoundpath.FullName);
                                return finalfoundpath;
                            }
                        }
                    }
                }
                Utils.Logger.Info("checking FP ATR mapping...");
                foreach (var _atrkey in mapATRFileProtector.Keys)
                {
                    if (AtrCompare(atr, _atrkey) == 0)
                    {
                        foreach (var dllName in mapATRFileProtector[_atrkey])
                        {
                            Utils.Logger.Info("checking DLL: " + dllName);
                            var finalfoundpath = searchForDll(dllName, location);
                            if (finalfoundpath != null)
                            {
                                Utils.Logger.Info("Found in: " + finalfoundpath.FullName);
                                return finalfoundpath;
                            }
                        }
                    }
                }
            }
            Utils.Logger.Info("no DLL found for mapping " + atr);
            return null;
        }
        #endregion

        #region get DLL Path Search

        /// <summary>
        /// Picks the library path for _testATR, or for the reader's first ATR when _testATR is
        /// null. PATH and Dike are searched first. If both find a file with the same name, the PATH
        /// copy is used only when its file version is strictly higher; otherwise Dike wins, and
        /// with different names Dike also wins. A single hit is used as found. The drive-letter
        /// folders are tried only when neither finds anything, and an empty string means nothing
        /// was found.
        /// </summary>
        public static string GetPkcs11DllPath(string _testATR = null)
        {
            string _atr = _testATR ?? ATR;
            string sysPathVersion = string.Empty;
            string dikeVersion = string.Empty;

            var res1 = getPKCS11(_atr, SearchLocation.SystemPath);
            if (res1 != null)
            {
                sysPathVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(res1.FullName).FileVersion;
                Utils.Logger.Info(res1.FullName + " Version: " + sysPathVersion);
            }
            var res2 = getPKCS11(_atr, SearchLocation.Dike);
            if (res2 != null)
            {
                dikeVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(res2.FullName).FileVersion;
                Utils.Logger.Info(res2.FullName + " Version: " + dikeVersion);
            }

            if (res1 != null && res2 != null)
            {
                bool sameFilename = res1.Name.Equals(res2.Name);
                if (sameFilename)
                {
                    // File versions may use commas, for example 6,0,1,2 becomes 6.0.1.2. A version
                    // that fails to parse leaves the out value null.
                    System.Version.TryParse(sysPathVersion?.Replace(",", "."), out Version sysPathVer);
                    System.Version.TryParse(dikeVersion?.Replace(",", "."), out Version dikeVer);

                    // Version.CompareTo(null) is positive, so a readable PATH version beats an
                    // unreadable Dike version; equal versions pick Dike.
                    if (sysPathVer?.CompareTo(dikeVer) > 0) // senza versione leggibile vale quella di DiKe
                    {
                        Utils.Logger.Info("Using: " + res1.FullName);
                        return res1.FullName;
                    }
                    Utils.Logger.Info("Using: " + res2.FullName);
                    return res2.FullName;
                }
                Utils.Logger.Info("Using: " + res2.FullName);
                return res2.FullName;
            }
            if (res2 != null)
            {
                Utils.Logger.Info("Using: " + res2.FullName);
                return res2.FullName;
            }
            if (res1 != null)
            {
                Utils.Logger.Info("Using: " + res1.FullName);
                return res1.FullName;
            }
            var res3 = getPKCS11(_atr, SearchLocation.BusinessKey);//Solo per pattern, quindi SearchLocation.BusinessKey = BSK
            if (res3 != null)
            {
                string sysPathVer = System.Diagnostics.FileVersionInfo.GetVersionInfo(res3.FullName).FileVersion;
                Utils.Logger.Info($"Using {res3.FullName + " Version: " + sysPathVer}");
                return res3.FullName;
            }
            return String.Empty;
        }

        /// <summary>
        /// Resolves the library for the current reader ATR from PATH only, and returns an empty
        /// string instead of null when nothing matches.
        /// </summary>
        public static string GetSystemPkcs11DllPath()
        {
            var res2 = getPKCS11(ATR, SearchLocation.SystemPath);
            return res2?.FullName ?? String.Empty;
        }
        #endregion

    }
}
