/*
 * Defines the error FindSection raises when no section has the requested name.
 */
using System;

namespace INIFile
{
    class SectionNotFoundException : Exception
    {
        public SectionNotFoundException(string SectionName)
            : base("The section '" + SectionName + "' was not found.")
        { }
    }
}
