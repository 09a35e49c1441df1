/*
 * Defines the error raised when a load or save falls back on the File field while it is still
 * null.
 */
using System;

namespace INIFile
{
    /// <summary>
    /// Exception that gets thrown when no file was specified for reading or writing.
    /// </summary>
    public class FileNotSpecifiedException : Exception
    {
        public FileNotSpecifiedException()
            : base("A file was not specified for reading or writing. The field 'File' is set to 'Nothing'.")
        { }
    }
}
