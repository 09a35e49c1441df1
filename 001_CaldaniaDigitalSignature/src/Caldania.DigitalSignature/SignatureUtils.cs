/*
 * Short-lived PKCS#11 helpers. Each loads, or reuses, the module at the given path, opens a
 * read-only session on the first slot holding a token, does one thing and closes the session
 * again. FirmaHubImpl uses GetTokenSlot for its own long-lived session.
 */
using Net.Sf.Pkcs11;
using Net.Sf.Pkcs11.Wrapper;
using System.Collections.Generic;
using System.Linq;

namespace Caldania.DigitalSignature
{
    public static class SignatureUtils
    {
        /// <summary>
        /// Primo slot con un token presente
        /// </summary>
        internal static Slot GetTokenSlot(string dllPath)
        {
            // GetSlotList(true) lists only slots with a token present, so First throws
            // InvalidOperationException when no card is inserted.
            return Module.GetInstance(dllPath).GetSlotList(true).First();
        }

        internal static Session OpenSession(string dllPath)
        {
            return GetTokenSlot(dllPath).OpenSession(true);
        }

        /// <summary>
        /// Certificati presenti sul token, letti senza login
        /// </summary>
        public static List<EcoSCMCert> GetCertificates(string dllPath)
        {
            Session session = OpenSession(dllPath);
            try
            {
                return PKCS11Utils.GetAllCerts(session, false);
            }
            finally
            {
                // The session is closed even when reading the certificates throws.
                session.CloseSession();
            }
        }

        /// <summary>
        /// Esito del login utente con il PIN: CKR.OK oppure il CKR dell'errore PKCS#11
        /// </summary>
        public static CKR GetPINStatus(string dllPath, string pin)
        {
            Session session = OpenSession(dllPath);
            try
            {
                session.Login(pin);
                // Logging out right after a successful login leaves the token as it was before the
                // check.
                session.Logout();
                return CKR.OK;
            }
            catch (PKCS11Exception ex)
            {
                // Only PKCS#11 errors are turned into a code. Any other exception still
                // propagates, after finally has closed the session.
                return ex.ErrorCode;
            }
            finally
            {
                session.CloseSession();
            }
        }
    }
}
