/*
 * Defines the shared result codes: Status tells whether an action call itself ran, StatusType
 * grades a single check, and SCMActions lists the action names grouped by the action class that
 * handles them.
 */
namespace Caldania.SmartCardMaganer
{
    public enum Status
    {
        Success=0,
        GenericError = 99
    }

    /// <summary>
    /// The order matters: TryGet only raises an overall status upward, from Success to Warning to
    /// Error.
    /// </summary>
    public enum StatusType : byte
    {
        Success = 0,
        Warning = 1,
        Error = 2
    }

    #region Actions
    namespace SCMActions
    {

        public enum SCMActions
        {
            #region Actions relative alla case SCMCommonActions
            GetVersion,
            GetLog,
            #endregion

            #region Actions relative alla case SCMSignActions
            /// <summary>
            /// SCMSignActions drops the first four characters of the base method name, which is the
            /// length of this Sign prefix.
            /// </summary>
            SignInit,
            SignOpenSessionAndLogin,
            SignGetSignature,
            SignCloseSessionAndLogout,
            SignSetATREntry,
            SignGetStatus,
            #endregion

            #region Actions relative alla case SCMAuthActions
            AuthGetStatus,
            AuthPINStatus
            #endregion
        }
    }
    #endregion
}
