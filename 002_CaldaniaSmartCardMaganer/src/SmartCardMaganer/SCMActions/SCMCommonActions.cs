/*
 * Answers the two general actions: the running version, and the text of the newest log file. Both
 * return a result object instead of throwing. GetLog logs any failure and reports it as
 * GenericError with the exception message.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using Caldania.SmartCardMaganer;

namespace Caldania.SmartCardMaganer.SCMActions
{
    public class SCMCommonActions : SCMBaseActions
    {
        public GetVersionResult GetVersion()
        {
            return new GetVersionResult { StatusCode = Status.Success, Version = App.Version };
        }

        public GetLogResult GetLog()
        {
            try
            {
                // The Log folder is looked up beside the entry assembly, not in the working
                // directory.
                var dir = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Log"));
                // The newest file is chosen by last write time. An empty folder gives null, which
                // is reported as Success with a null Log; a missing folder throws and ends in the
                // catch.
                var lastFile = dir.GetFiles().OrderByDescending(f => f.LastWriteTime).FirstOrDefault();

                return new GetLogResult
                {
                    Log = lastFile != null ? File.ReadAllText(lastFile.FullName) : null,
                    StatusCode = Status.Success
                };
            }
            catch (Exception ex)
            {
                App.Logger.Error(ex);
                return new GetLogResult { StatusCode = Status.GenericError , Message = ex.Message};
            }
        }
    }
}
