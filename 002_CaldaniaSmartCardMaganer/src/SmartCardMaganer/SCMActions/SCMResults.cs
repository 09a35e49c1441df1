/*
 * Response shapes serialized back to the calling page. Every result carries a Status and a
 * message, and each action's result adds its own fields. For example, GetSignatureResult holds the
 * base64 certificate, the signing time and the base64 signature that FirmaHubImpl.GetSignature
 * returns.
 */
using Caldania.DigitalSignature;
using System;
using System.Collections.Generic;

namespace Caldania.SmartCardMaganer.SCMActions
{
    public class SCMResult
    {
        public Status StatusCode { get; set; }
        public string Message { get; set; }
    }

    public class GetVersionResult : SCMResult
    {
        public string Version { get; set; }
    }

    public class GetLogResult : SCMResult
    {
        public string Log { get; set; }
    }

    public class InitResult : SCMResult { }

    public class OpenSessionAndLoginResult : SCMResult
    {
        public List<CertStruct> Certificates { get; set; }
    }

    /// <summary>
    /// One entry per certificate found on the token, giving its CN and validity window to the page.
    /// </summary>
    public class CertStruct
    {
        public string CommonName { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public bool IsAutenticazione { get; set; }
        public bool IsSottoscrizione { get; set; }
    }

    public class GetSignatureResult : SCMResult
    {
        public string Certificate { get; set; }
        /// <summary>
        /// DateTime.UtcNow has Utc kind, so Json.NET writes this as an ISO 8601 string ending in Z.
        /// </summary>
        public DateTime UTCTime { get; set; }
        public string Signature { get; set; }
    }

    public class CloseSessionAndLogoutResult : SCMResult
    {
        /// <summary>
        /// A false value here still comes with the Status and Message fields inherited from
        /// SCMResult.
        /// </summary>
        public bool Result { get; set; }
    }

    public class SetATREntryResult : SCMResult { }

    public class GetStatusResult : SCMResult
    {
        public StatusType CheckStatusCode { get; set; }
        public List<CheckStatus> Checks { get; set; }
        public Dictionary<string, string> SmartCardData { get; set; }
    }

    public class CheckStatus
    {
        public string Check { get; set; }
        public StatusType StatusCode { get; set; }
        public string Message { get; set; }
        public string[] Solutions { get; set; }
    }

    public class GetPINStatusResult : SCMResult
    {
        /// <summary>
        /// With default serialization this goes out as a number, from 0 for Ok to 4 for
        /// ErroreGenerico.
        /// </summary>
        public PINStatus PinStatusCode { get; set; }
    }
}
