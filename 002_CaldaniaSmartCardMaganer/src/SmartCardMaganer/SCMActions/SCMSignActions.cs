/*
 * Exposes smart-card signing actions on top of the shared FirmaHubImpl instance. Each action
 * returns Success, or GenericError with the exception message, instead of throwing. The expected
 * order is Init, then OpenSessionAndLogin with the PIN, then GetSignature, then
 * CloseSessionAndLogout. The guards read IsInit and IsPINOK on the shared instance, so state set
 * in one call carries into the next. GetStatus runs the common checks from SCMAuthActions, then a
 * chain of checks on the signing certificate.
 */
using Caldania.DigitalSignature;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Caldania.SmartCardMaganer.SCMActions
{
    public class SCMSignActions : SCMBaseActions
    {
        /// <summary>
        /// Four characters is the length of the Sign prefix. If the base name is SignGetStatus,
        /// this returns GetStatus.
        /// </summary>
        protected override string GetMethodName(SCMActions action)
        {
            return base.GetMethodName(action).Substring(4);
        }

        public InitResult Init()
        {
            try
            {
                // The other calls check IsInit on this same shared instance, so Init has to
                // succeed first.
                FirmaHubImpl.Instance.Init();
                return new InitResult { StatusCode = Status.Success };
            }
            catch (Exception ex)
            {
                App.Logger.Error(ex);
                return new InitResult { StatusCode = Status.GenericError, Message = ex.Message };
            }
        }

        public OpenSessionAndLoginResult OpenSessionAndLogin(string PIN)
        {
            try
            {
                // A call made before Init returns GenericError with this message.
                if (!FirmaHubImpl.Instance.IsInit) throw new Exception("Inizializzazione necessaria");

                var crts = FirmaHubImpl.Instance.OpenSessionAndLogin(PIN);
                // Each certificate is reduced to its common name, its validity dates and two usage
                // flags. IsAutenticazione comes from digital-signature usage and IsSottoscrizione
                // from non-repudiation.
                return new OpenSessionAndLoginResult
                {
                    StatusCode = Status.Success,
                    Certificates = crts
                            .Select(c => new CertStruct {
                                CommonName = c.SubjectCN,
                                NotBefore = c.X509CertStruct.StartDate.ToDateTime(),
                                NotAfter = c.X509CertStruct.EndDate.ToDateTime(),
                                IsAutenticazione = c.IsDigitalSignature,
                                IsSottoscrizione = c.IsNonRepudiation
                            })
                            .ToList()
                };
            }
            catch (Exception ex)
            {
                App.Logger.Error(ex);
                return new OpenSessionAndLoginResult { StatusCode = Status.GenericError, Message = ex.Message };
            }
        }

        public GetSignatureResult GetSignature(string CommonName, string hash)
        {
            try
            {
                if (!FirmaHubImpl.Instance.IsInit) throw new Exception("Inizializzazione necessaria");
                // Both guards read state on the shared instance, so a login made in an earlier
                // call still counts here.
                if (!FirmaHubImpl.Instance.IsPINOK) throw new Exception("Autenticazione necessaria");

                // CommonName picks which certificate signs the hash. The certificate used and the
                // UTC time come back as out values and are returned together with the signature.
                var sgn = FirmaHubImpl.Instance.GetSignature(CommonName, hash, out var crt, out var utc);
                return new GetSignatureResult { StatusCode = Status.Success, Certificate = crt, UTCTime = utc, Signature = sgn };
            }
            catch (Exception ex)
            {
                App.Logger.Error(ex);
                return new GetSignatureResult { StatusCode = Status.GenericError, Message = ex.Message };
            }
        }

        public CloseSessionAndLogoutResult CloseSessionAndLogout()
        {
            try
            {
                FirmaHubImpl.Instance.CloseSessionAndLogout();
                // Here success is also shown by Result, which is false on the failure path.
                return new CloseSessionAndLogoutResult { Result = true };
            }
            catch (Exception ex)
            {
                App.Logger.Error(ex);
                return new CloseSessionAndLogoutResult { Result = false, StatusCode = Status.GenericError, Message = ex.Message };
            }
        }

        public SetATREntryResult SetATREntry(string atrPattern, string dllName)
        {
            try
            {
                FirmaHubImpl.Instance.SetATREntry(atrPattern, dllName);
                // StatusCode is left at its default value 0, which is Status.Success.
                return new SetATREntryResult();
            }
            catch (Exception ex)
            {
                App.Logger.Error(ex);
                return new SetATREntryResult { StatusCode = Status.GenericError, Message = ex.Message };
            }
        }

        public GetStatusResult GetStatus()
        {
            try
            {
                // The overall status starts at Success and is only raised, either by TryGet or by
                // the manual warning below.
                var status = StatusType.Success;
                var checks = new List<CheckStatus>();

                // The signing checks run only when the common checks return true. They are nested,
                // so the expiry, CA and revocation checks are each added only when the check
                // before them passed.
                if (SCMAuthActions.GetStatusCommon(ref status, checks, StatusType.Error, new Dictionary<string, string>()))
                {
                    #region Esistenza dei certificati di firma
                    var ck = checks.AddCheck("Certificato di firma");
                    if (ck.TryGet(() => CheckUtils.HasSignCertificate, StatusType.Error, ref status))
                    {
                        // The common name is cut to 20 characters plus an ellipsis. If reading it
                        // throws, TryGet yields null and the name shows empty.
                        ck.Message = $"Trovato certificato <i>{ck.TryGet(() => CheckUtils.GetSignCert().SubjectCN.Truncate(20))}</i>";

                        #region Data di scadenza del certificato di firma
                        ck = checks.AddCheck("Scadenza del certificato di firma");
                        if (ck.TryGet(() => CheckUtils.IsSignCertValid, StatusType.Error, ref status))
                        {
                            ck.Message = $"Certificato non scaduto {ck.TryGet(() => CheckUtils.GetSignCert().Validity)}";

                            #region Presenza della CA di firma nell'elenco pubblico
                            ck = checks.AddCheck("CA del certificato di firma");
                            // If no list of known CAs exists, the CA probe is skipped and the
                            // block still runs. In that case the check is set to Warning by hand
                            // instead of Error.
                            if ((CheckUtils.HasKnownCAs && ck.TryGet(() => CheckUtils.IsSignCertFromKnownCA, StatusType.Error, ref status)) || !CheckUtils.HasKnownCAs)
                            {
                                if (CheckUtils.HasKnownCAs)
                                {
                                    ck.Message = $"CA valida <i>{ck.TryGet(() => CheckUtils.GetSignCert().IssuerCN)}</i>";
                                }
                                else
                                {
                                    // This is set by hand because no TryGet ran in this branch.
                                    // The overall status is raised only from Success, so an
                                    // earlier Error stays.
                                    ck.StatusCode = StatusType.Warning;
                                    if (status == StatusType.Success) status = StatusType.Warning;
                                    ck.Message = $"Impossibile verificare se la CA <i>{ck.TryGet(() => CheckUtils.GetSignCert().IssuerCN)}</i> è riconosciuta da AgID";
                                }

                                #region Stato di revoca
                                ck = checks.AddCheck("Revoca del certificato di firma");
                                // The negation makes true mean "not revoked", so a revoked
                                // certificate fails the check with Error.
                                if (ck.TryGet(() => !CheckUtils.IsSignCertRevoked, StatusType.Error, ref status))
                                {
                                    ck.Message = $"Certificato non revocato";
                                }
                                else
                                {
                                    ck.Message = "Il certificato di firma è stato revocato";
                                    ck.Solutions = new[] {
                                        "Rivolgersi al fornitore della propria Smart Card specificando che il proprio certificato di firma risulta revocato"
                                    };
                                }
                                #endregion
                            }
                            else
                            {
                                // This branch runs only when known CAs exist and the probe
                                // returned false. A probe that throws returns true by default and
                                // skips this branch.
                                ck.Message = $"Il certificato di firma è stato rilasciato da una CA non riconosciuta da AgID (<b>{ck.TryGet(() => CheckUtils.GetSignCert().IssuerCN)}</b>)";
                                ck.Solutions = new[] {
                                        "Rivolgersi al fornitore della propria Smart Card specificando che la CA del certificato di firma non risulta nell'elenco pubblico dei certificatori di AgID"
                                    };
                            }
                            #endregion
                        }
                        else
                        {
                            // An expired signing certificate still raises the overall status to
                            // Error, even though the message says access is unaffected.
                            ck.Message = $"Il certificato di firma è scaduto {ck.TryGet(() => CheckUtils.GetSignCert().Validity)}.<br/><b>Nota.</b> Questo problema non interferisce con la procedura di accesso tramite Smart Card";
                            ck.Solutions = new[] {
                                      "Rivolgersi al fornitore della propria Smart Card e richiedere l'aggiornamento del certificato di firm"
                                    };
                        }
                        #endregion
                    }
                    else
                    {
                        ck.Message = "Nella Smart Card non sono presenti certificati di firma.<br/><b>Nota. </b>Questo problema non interferisce con la procedura di accesso tramite Smart Card";
                        ck.Solutions = new[] {
                                "Rivolgersi al fornitore della propria Smart Card e richiedere l'integrazione del certificato di firma"
                            };
                    }
                    #endregion
                }

                // StatusCode only reports that the checks ran. Their combined result is in
                // CheckStatusCode, which can be Error while StatusCode is Success.
                return new GetStatusResult() { StatusCode = Status.Success, CheckStatusCode = status, Checks = checks };
            }
            catch (Exception ex)
            {
                App.Logger.Error(ex);
                return new GetStatusResult { StatusCode = Status.GenericError, Message = ex.Message };
            }
        }
    }
}
