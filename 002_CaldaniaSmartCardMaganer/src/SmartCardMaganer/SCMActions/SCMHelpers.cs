/*
 * Extension helpers for status checks. AddCheck appends a named CheckStatus and returns it so the
 * caller can fill in its message. The TryGet overloads run a probe and log any exception instead
 * of letting it escape. The bool overload can also fold the result into the check and into the
 * overall status.
 */
using Caldania.DigitalSignature;
using Utils = Caldania.DigitalSignature.Utils;
using System;
using System.Collections.Generic;

namespace Caldania.SmartCardMaganer.SCMActions
{
    static class Helper
    {
        public static string Truncate(this string str, int len)
        {
            if (string.IsNullOrWhiteSpace(str)) return str;
            // For example, "ABCDEFGHIJ" with len 4 becomes "ABCD...", so the result can be three
            // characters longer than len.
            return str.Length <= len ? str : str.Substring(0, len) + "...";
        }

        public static CheckStatus AddCheck(this List<CheckStatus> lst, string check)
        {
            var ck = new CheckStatus { Check = check };
            lst.Add(ck);
            return ck;
        }

        /// <summary>
        /// The check argument is unused. On an exception the caller gets default(T), which is null
        /// for the strings built into messages.
        /// </summary>
        public static T TryGet<T>(this CheckStatus check, Func<T> fnc)
        {
            try
            {
                return fnc();
            }
            catch (Exception ex)
            {
                Utils.Logger.Error(ex);
                return default;
            }
        }

        /// <summary>
        /// The overall status only rises. A false result lifts Success or Warning to
        /// failedGeneralStatus, and an exception lifts only Success to Warning. On an exception def
        /// is returned, so by default a probe that throws counts as passed.
        /// </summary>
        public static bool TryGet(this CheckStatus check, Func<bool> fnc, StatusType failedGeneralStatus, ref StatusType status, bool def = true, bool changeStatus = true, bool changeGeneralStatus = true)
        {
            try
            {
                var r = fnc();
                if (changeStatus)
                {
                    check.StatusCode = r ? StatusType.Success : failedGeneralStatus;
                    if (changeGeneralStatus && !r && (status == StatusType.Success || status == StatusType.Warning)) status = failedGeneralStatus;
                }
                return r;
            }
            catch (Exception ex)
            {
                Utils.Logger.Error(ex);
                if (changeStatus)
                {
                    check.StatusCode = StatusType.Warning;
                    check.Message = $"Impossibile effettuare la verifica<br/><span style=\"font-size:9px;font-style:italic\">{ex.Message}</span>";
                    if (changeGeneralStatus && status == StatusType.Success) status = StatusType.Warning;
                }
                return def;
            }
        }
    }
}
