/*
 * Builds the ordered list of diagnostic checks for logging in with a smart card, and offers a
 * separate PIN test. GetStatus first runs GetStatusCommon (device present, only one device,
 * mapping, support library). It goes on to the authentication-certificate chain only when that
 * returns true. Each stage adds a CheckStatus through Helper.AddCheck, and the next stage runs
 * only when the previous one passed, so the list ends at the first failing check with its message
 * and HTML solutions. One status variable is passed by ref to collect the overall outcome, and
 * smartCardData gathers display values. The public methods are reached by name through the
 * inherited Route.
 */
using Caldania.DigitalSignature;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Caldania.SmartCardMaganer.SCMActions
{
    /// <summary>
    /// Handles actions whose enum names start with "Auth". Its public methods are found by name
    /// through the inherited Route, so a method name must match the action name once the prefix is
    /// removed.
    /// </summary>
    public class SCMAuthActions: SCMBaseActions
    {

        /// <summary>
        /// Download link put into the HTML solutions whenever the IsBit4ID test holds; both
        /// GetStatus and GetStatusCommon use it.
        /// </summary>
        private static readonly string _bit4IdUrl = "https://www.firma.infocert.it/software/bit4id_ipki_1.3.5.0-infocert-x86-x64.zip";

        /// <summary>
        /// Drops the first four characters, the "Auth" prefix the router matched on. For example,
        /// "AuthPINStatus" resolves to the method PINStatus.
        /// </summary>
        protected override string GetMethodName(SCMActions action)
        {
            return base.GetMethodName(action).Substring(4);
        }

        /// <summary>
        /// Ritorna lo stato della smart card per l'autenticazione
        /// </summary>
        public GetStatusResult GetStatus(bool isFirefox)
        {
            // Any exception from the check chain is logged and turned into a GenericError result
            // carrying the exception message, so this method returns a GetStatusResult instead of
            // throwing.
            try
            {
                // Starts at Success. TryGet and GetStatusCommon receive it by ref. The explicit
                // downgrades below only replace Success with Warning and leave any other value
                // already set unchanged.
                StatusType status = StatusType.Success;
                // Checks are appended in the order they run, and the list is returned even when a
                // stage fails, so on failure the last entry holds the message and solutions.
                List<CheckStatus> checks = new List<CheckStatus>();
                // Each key (library, certificate, CA) is added in a different stage and at most
                // once per call, so Add never meets a duplicate key.
                Dictionary<string, string> smartCardData = new Dictionary<string, string>();

                // verifiche comuni
                if (GetStatusCommon(ref status, checks, StatusType.Warning, smartCardData))
                {
                    // verifica certificato di autenticazione
                    {
                        // Reached only when GetStatusCommon returned true. Warning was passed to
                        // it as the status for the mapping test.
                        var check = Helper.AddCheck(checks, "Certificato di autenticazione");
                        // From here each test sits inside the previous one's success branch:
                        // presence, expiry, CA, revocation, then store import or the Firefox note.
                        // A failure therefore ends the chain with that check's message and
                        // solutions.
                        if (check.TryGet(() => CheckUtils.HasAuthCertificate, StatusType.Warning, ref status))
                        {
                            // The message shows the subject CN passed through Helper.Truncate with
                            // 20, while smartCardData on the next line keeps the CN as read.
                            check.Message = $"Trovato certificato <i>{check.TryGet(() => Helper.Truncate(CheckUtils.GetAuthCert().SubjectCN, 20))}</i>";
                            smartCardData.Add("Certificato", check.TryGet(() => CheckUtils.GetAuthCert().SubjectCN));

                            // verifica scadenza
                            check = Helper.AddCheck(checks, "Scadenza del certificato di autenticazione");
                            if (check.TryGet(() => CheckUtils.IsAuthCertValid, StatusType.Warning, ref status))
                            {
                                // The validity text is shown here when the certificate is valid,
                                // and again in the expired branch.
                                check.Message = $"Certificato non scaduto {check.TryGet(() => CheckUtils.GetAuthCert().Validity)}";

                                // verifica CA 
                                check = Helper.AddCheck(checks, "CA del certificato di autenticazione");
                                // When a known-CA list exists, the issuer must pass
                                // IsAuthCertFromKnownCA. When none exists, the second operand
                                // makes the condition true, and the check goes on but is marked as
                                // Warning below. Because of short-circuiting, the TryGet call and
                                // its effect on status happen only when HasKnownCAs is true.
                                if ((CheckUtils.HasKnownCAs && check.TryGet(() => CheckUtils.IsAuthCertFromKnownCA, StatusType.Warning, ref status)) || !CheckUtils.HasKnownCAs)
                                {
                                    if (CheckUtils.HasKnownCAs)
                                        check.Message = $"CA valida <i>{check.TryGet(() => CheckUtils.GetAuthCert().IssuerCN)}</i>";
                                    else
                                    {
                                        // Without a CA list the issuer cannot be checked, so this
                                        // check is set to Warning, and the overall status is
                                        // raised to Warning only if it was still Success.
                                        check.StatusCode = StatusType.Warning;
                                        if (status == StatusType.Success) status = StatusType.Warning;
                                        check.Message = $"Impossibile verificare se la CA <i>{check.TryGet(() => CheckUtils.GetAuthCert().IssuerCN)}</i> è riconosciuta da AgID";
                                    }
                                    // The CA is recorded in both branches, after the message has
                                    // been set.
                                    smartCardData.Add("CA", check.TryGet(() => CheckUtils.GetAuthCert().IssuerCN));

                                    // Stato revoca
                                    check = Helper.AddCheck(checks, "Revoca del certificato di autenticazione");
                                    // The negated flag is passed, so true here means the
                                    // certificate is not revoked.
                                    if (check.TryGet(() => !CheckUtils.IsAuthCertRevoked, StatusType.Warning, ref status))
                                    {
                                        check.Message = "Certificato non revocato";

                                        // ok gates the PIN and further-checks entries below. It
                                        // becomes true always on the Firefox path, and on the
                                        // other path only when the certificate is found in the
                                        // store.
                                        bool ok = false;
                                        // Validazione client certificate in Firefox
                                        if (isFirefox)
                                        {
                                            // On the Firefox path the store import test is not
                                            // run; the result can only be a Warning, yet ok is set
                                            // so the PIN entries still follow.
                                            ok = true;
                                            // Su Firefox è impossibile verificare se è stato caricato il modulo della smart card
                                            check = Helper.AddCheck(checks, "Modulo CNS su browser Firefox");
                                            // Marked as Warning regardless of state, and the
                                            // overall status is downgraded only from Success.
                                            check.StatusCode = StatusType.Warning;
                                            if (status == StatusType.Success) status = StatusType.Warning;
                                            check.Message = $"Non &egrave; possibile determinare se &egrave; stata configurata correttamente la libreria di supporto della Smart Card su Firefox (questo significa che Firefox potrebbe essere gi&agrave; correttamente configurato e che l'accesso potrebbe gi&agrave; essere possibile)";
                                            // The first solution depends on what is available. A
                                            // non-blank SystemDLL gives instructions to load that
                                            // file as a security device. Otherwise IsBit4ID
                                            // chooses between the download link and a generic
                                            // supplier hint. The sentence asking to run the check
                                            // again is appended in every case.
                                            check.Solutions = new[] {
                                            (!string.IsNullOrWhiteSpace(check.TryGet(() => CheckUtils.SystemDLL)) ? ($"Aprire le opzioni di Firefox, successivamente andare su <i>Privacy e sicurezza &rarr; Sicurezza &rarr; Certificati</i> e cliccare su <i>Dispositivi di sicurezza</i>. Nella finestra che vi apparirà verificare se è stata caricata la libreria <i>{check.TryGet(() => Path.GetFileName(CheckUtils.SystemDLL))}</i>, in caso contrario cliccare su <i>Carica</i> e selezionare il file <i>{check.TryGet(() => CheckUtils.SystemDLL)}</i>") : (check.TryGet(() => CheckUtils.IsBit4ID) ? $"Installare sul proprio PC il programma <i>Bit4Id</i> scaricabile da <a href=\"{_bit4IdUrl}\">questo link</a> oppure rivolgersi al fornitore della Smart Card richiedendo le librerie di supporto corrette" : "Rivolgersi al fornitore della Smart Card richiedendo le librerie di supporto corrette")) + $", successivamente effettuare nuovamente la verifica del dispositivo e seguire le nuove indicazioni",

                                            $"Rivolgersi al fornitore della Smart Card richiedendo una guida su come configurare Firefox correttamente"
                                        };
                                        }
                                        // altrimenti verifica che il certificato sia stato importato su windows
                                        else
                                        {
                                            // verifica se il certificato è stato importato su windows
                                            check = Helper.AddCheck(checks, "Importazione del certificato di autenticazione");
                                            // The store import is the last test on the non-Firefox
                                            // path, and its success alone sets ok.
                                            if (check.TryGet(() => CheckUtils.IsAuthCertInStore, StatusType.Warning, ref status))
                                            {
                                                check.Message = "Certificato importato correttamente";
                                                ok = true;
                                            }
                                            else
                                            {
                                                check.Message = $"Il certificato di autenticazione presente sulla Smart Card non è stato importato correttamente nel profilo dell'utente";
                                                // Base solutions for a failed import. The third
                                                // entry picks the download link or the generic hint
                                                // through IsBit4ID, and more entries are
                                                // concatenated below.
                                                check.Solutions = new[] {
                                                $"Verificare il corretto funzionamento delle librerie della Smart Card",
                                                $"Se il dispotivo è un Token USB provare ad eseguire l'<i>auto diagnostica</i> del dispositivo dal pannello di amministrazione, oppure provare ad utilizzare <b>Firefox portable</b> avviabilie dal pannello di amministrazione e <u>già predisposto all'accesso tramite certificato digitale</u>",
                                                (check.TryGet(() => CheckUtils.IsBit4ID) ? $"Installare sul proprio PC il programma <i>Bit4Id</i> scaricabile da <a href=\"{_bit4IdUrl}\">questo link</a> oppure rivolgersi al fornitore della Smart Card richiedendo le librerie di supporto corrette" : "Rivolgersi al fornitore della Smart Card richiedendo le librerie di supporto corrette")
                                            };

                                                // Both branches append the hint to reinsert the
                                                // device, and only the IsBit4ID case adds the
                                                // middleware suggestion first. Concat followed by
                                                // ToArray builds a new array, so Solutions is
                                                // replaced rather than changed in place.
                                                if (check.TryGet(() => CheckUtils.IsBit4ID))
                                                {
                                                    check.Solutions = check.Solutions.Concat(new[] {
                                                        "Provare ad utilizzare il <i>Middleware Universale</i> per la smart card inserita, opzione selezionabile dal tab <i>Avanzate</i> del programma <i>Bit4Id</i>.",
                                                        "Estrarre e inserire nuovamente il dispositivo"
                                                    }).ToArray();
                                                }
                                                else
                                                {
                                                    check.Solutions = check.Solutions.Concat(new[] {
                                                        "Estrarre e inserire nuovamente il dispositivo"
                                                    }).ToArray();
                                                }
                                            }
                                        }

                                        // If the key is valid add the PIN check
                                        if (ok)
                                        {

                                            // Pin check
                                            check = Helper.AddCheck(checks, "Verifica PIN");
                                            // The PIN entry is always a Warning because GetStatus
                                            // does not verify the PIN itself. Its message holds
                                            // HTML inputs, including a button with id
                                            // eco-scm-pin-check.
                                            check.StatusCode = StatusType.Warning;
                                            check.Message = $"<input type=\"password\" style=\"width:70px;margin-right:5px\" /><input type=\"button\" id=\"eco-scm-pin-check\" value=\"Verifica\" /> <i>(digitare il PIN e cliccare su <b>Verifica</b>)</i>";
                                            // Together with the next entry, this means even a
                                            // fully passing chain ends with an overall Warning.
                                            if (status == StatusType.Success) status = StatusType.Warning;

                                            // Altre verifiche
                                            check = Helper.AddCheck(checks, "Altri controlli");
                                            check.StatusCode = StatusType.Warning;
                                            if (status == StatusType.Success) status = StatusType.Warning;
                                            check.Message = "Se si dovessero riscontrare ancora problemi nell'accesso tramite Smart Card nonostante i controlli superati, la causa potrebbe essere ricondotta al mancato <u>riavvio del browser</u> a seguito di un precedente errore di accesso, oppure ad una configurazione particolare del proprio PC o della propria rete (<u>antivirus</u>, <u>proxy</u>, <u>firewall</u>)";
                                            // The Firefox hint is null when isFirefox is true and
                                            // is removed by the Where filter, so Firefox users see
                                            // six entries and others seven.
                                            check.Solutions = new[] {
                                            "Provare a riavviare il browser (chiudere tutti i tab)",
                                            "Se il dispotivo è un Token USB provare ad eseguire l'<i>auto diagnostica</i> del dispositivo dal pannello di amministrazione, oppure provare ad utilizzare <b>Firefox portable</b> avviabilie dal pannello di amministrazione e <u>già predisposto all'accesso tramite certificato digitale</u>",
                                            "Alcuni antivirus filtrano nativamente il traffico SSL (la sospensione momentanea dell'antivirus potrebbe non essere sufficiente ad evitare il problema): contattare l'amministratore della rete affinchè configuri l'antivirus in modo da non filtrare il traffico SSL",
                                            "Richiedere una verifica da parte dell'aministratore della rete su eventuali blocchi o filtri SSL da parte di firewall o proxy",
                                            isFirefox ? null : "In alcuni casi l'uso di Firefox potrebbe risolvere il problema",
                                            "Rivolgersi al fornitore della Smart Card chiedendo supporto per l'accesso tramite certificato di autenticazione",
                                            "Contattare l'assistenza del portale <span id=\"eco-scm-help\"/>"
                                        }.Where(x => x != null).ToArray();
                                        }
                                    }
                                    else
                                    {
                                        // For a revoked certificate, the revocation check holds
                                        // one message and one solution, and no PIN or further
                                        // entries are added.
                                        check.Message = $"Il certificato di autenticazione è stato revocato";
                                        check.Solutions = new[] { $"Rivolgersi al fornitore della propria Smart Card specificando che il proprio certificato di autenticazione risulta revocato" };
                                    }
                                }
                                else
                                {
                                    // Reached only when HasKnownCAs is true and the issuer test
                                    // failed.
                                    check.Message = $"Il certificato di autenticazione è stato rilasciato da una CA non riconosciuta da AgID (<b>{check.TryGet(() => CheckUtils.GetAuthCert().IssuerCN)}</b>)";
                                    check.Solutions = new[] { $"Rivolgersi al fornitore della propria Smart Card specificando che la CA del certificato di autenticazione non risulta nell'elenco pubblico dei certificatori di AgID" };
                                }
                            }
                            else
                            {
                                // The note explains that the authentication certificate is
                                // separate from the signing one, so a card that still signs can
                                // fail here.
                                check.Message = $"Il certificato di autenticazione è scaduto {check.TryGet(() => CheckUtils.GetAuthCert().Validity)}.<br/><b>Nota.</b> Per l'accesso tramite Smart Card viene utilizzato un certificato diverso rispetto a quello di firma, quindi, anche se la Smart Card viene utilizzata correttamente per la firma, il certificato di autenticazione potrebbe essere scaduto e quindi la Smart Card non essere valida per l'accesso";
                                check.Solutions = new[] { $"Rivolgersi al fornitore della propria Smart Card e richiedere l'aggiornamento del certificato di autenticazione" };
                            }
                        }
                        else
                        {
                            // With no authentication certificate the chain stops at its first
                            // check, with the same note as the expired case.
                            check.Message = $"Nella Smart Card non sono presenti certificati di autenticazione.<br/><b>Nota.</b> Per l'accesso tramite Smart Card viene utilizzato un certificato diverso rispetto a quello di firma, quindi, anche se la Smart Card viene utilizzata correttamente per la firma, potrebbe essere sprovvista di tale certificato e quindi non essere valida per l'accesso";
                            check.Solutions = new[] { $"Rivolgersi al fornitore della propria Smart Card e richiedere l'integrazione del certificato di autenticazione" };
                        }
                    }

                }

                // StatusCode reports only that the diagnostics ran; CheckStatusCode carries their
                // outcome. A Warning or a failed check still gives Status.Success here.
                return new GetStatusResult
                {
                    CheckStatusCode = status,
                    StatusCode = Status.Success,
                    Checks = checks,
                    SmartCardData = smartCardData
                };
            }
            catch (Exception ex)
            {
                App.Logger.Error(ex);
                // On error only StatusCode and Message are set; Checks and SmartCardData are not
                // filled.
                return new GetStatusResult { StatusCode = Status.GenericError, Message = ex.Message };
            }
        }

        /// <summary>
        /// The shared device and support-library stage. It returns true only when the device is
        /// present, unique and mapped, and a library is found. hasMappingStatus is the status
        /// handed to TryGet for the mapping test, so the caller picks how severe a missing mapping
        /// is.
        /// </summary>
        internal static bool GetStatusCommon(ref StatusType status, List<CheckStatus> checks, StatusType hasMappingStatus, Dictionary<string, string> smartCardData)
        {
            // verifica hardware
            {
                var check = Helper.AddCheck(checks, "Dispositivo");
                // One "Dispositivo" entry covers three tests: ATR present, not several ATRs
                // (negated), then mapping. Each failure fills that same entry with its own
                // message.
                if (check.TryGet(() => CheckUtils.HasATR, StatusType.Warning, ref status))
                {
                    if (check.TryGet(() => !CheckUtils.HasMultipleATR, StatusType.Warning, ref status))
                    {
                        if (check.TryGet(() => CheckUtils.HasMapping, hasMappingStatus, ref status))
                        {
                            check.Message = $"Dispositivo inserito correttamente";


                            // Verifica presenza dll
                            {
                                check = Helper.AddCheck(checks, "Librerie di supporto");
                                // The library test gets its own entry, added only after the device
                                // entry has passed.
                                if (check.TryGet(() => CheckUtils.HasDLL, StatusType.Warning, ref status))
                                {
                                    check.Message = $"Trovata libreria <i>{check.TryGet(() => Path.GetFileName(CheckUtils.DLLPath))}</i>";
                                    smartCardData.Add("Libreria", check.TryGet(() => Path.GetFileName(CheckUtils.DLLPath)));
                                    // This is the only true return: the library file name is
                                    // recorded and the caller goes on to the certificate checks.
                                    return true;
                                }
                                else
                                {
                                    check.Message = "Librerie di supporto alla Smart Card non trovate";
                                    bool help = false;
                                    // IsBit4ID chooses the download-link solution. Otherwise help
                                    // stays false and the generic supplier solution below is used.
                                    if (check.TryGet(() => CheckUtils.IsBit4ID, StatusType.Warning, ref status, false, false, true))
                                    {
                                        help = true;
                                        check.Solutions = new[] { $"Installare sul proprio PC il programma <i>Bit4Id</i> scaricabile da <a href=\"{_bit4IdUrl}\">questo link</a> oppure rivolgersi al fornitore della propria Smart Card e richiederne il software per l'utilizzo" };
                                    }
                                    if (!help)
                                    {
                                        check.Solutions = new[] { $"Rivolgersi al fornitore della Smart Card e richiederne il software per l'utilizzo" };
                                    }
                                }
                            }

                        }
                        else
                        {
                            // A device was seen but has no mapping; the status used for this case
                            // came from the caller.
                            check.Message = $"PC non configurato correttamente all'uso del dispositivo: librerie di supporto alla Smart Card non installate o configurate";
                            check.Solutions = new[] { $"Verificare se sono installate e configurate correttamente le librerie di supporto alla Smart Card consultando le indicazioni del fornitore" };
                        }

                    }
                    else
                    {
                        // More than one ATR was found, and the user is asked to leave a single
                        // device connected.
                        check.Message = "Sono presenti più dispositivi digitali";
                        check.Solutions = new[] { $"Accertarsi che sia inserito nel PC un unico dispositivo digitale, in tal caso lasciarne inserito uno solo" };
                    }
                }
                else
                {
                    // No ATR could be read, so six hardware-related solutions are offered.
                    check.Message = "Impossibile accedere al dispositivo";
                    check.Solutions = new string[] { $"Accertarsi che il dispositivo sia fisicamente collegato al PC",
                            $"Se il dispotivo è un Token USB provare ad eseguire l'<i>auto diagnostica</i> del dispositivo dal pannello di amministrazione",
                            $"Verificare che l'eventuale lettore sia fisicamente collegato al PC e correttamente funzionante",
                            $"Verificare che la Smart Card sia inserita correttamente nell'eventuale lettore", $"Collegare il dispositivo in una porta USB differente",
                            $"Verificare che il sistema operativo sia abilitato alla lettura del dispositivo"
                        };
                }
                // Every failure branch ends here, including a missing library, so the caller skips
                // the certificate checks.
                return false;
            }
        }


        /// <summary>
        /// The pin argument is filled by Route from the call's JSON parameters, matched to this
        /// parameter name without regard to case.
        /// </summary>
        public GetPINStatusResult PINStatus(string pin)
        {
            try
            {
                // The PIN result comes straight from CheckUtils.CheckPINStatus and is wrapped with
                // Status.Success.
                return new GetPINStatusResult { PinStatusCode = CheckUtils.CheckPINStatus(pin), StatusCode = Status.Success };
            }
            catch (Exception ex)
            {
                App.Logger.Error(ex);
                // Same error pattern as GetStatus: logged, then returned as GenericError with the
                // exception message.
                return new GetPINStatusResult { StatusCode = Status.GenericError, Message = ex.Message };
            }
        }

    }
}
