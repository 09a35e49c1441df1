/*
 * Defines the error SetValue raises when given a null or empty key name.
 */
using System;
using System.Collections.Generic;

namespace INIFile
{
    class KeyNotFoundException : Exception
    {
        public KeyNotFoundException(string KeyName)
            : base("The key '" + KeyName + "' was not found.")
        { }
    }
}
