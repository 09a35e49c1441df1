/*
 * Runs the INIFile load, set and save sequence once from the command line and prints the saved
 * text. Arguments are not checked, so fewer than four throw IndexOutOfRangeException.
 */
using System;

namespace INIFileExample
{
    /// <summary>
    /// Example: INIFileExample.exe file.ini Section Key Value
    /// loads the INI file, sets the value of the key in the section and saves the file.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var ini = new INIFile.INIFile(args[0]);
            ini.SetValue(args[1], args[2], args[3]);
            ini.SaveFile();
            Console.Write(ini.Contents);
        }
    }
}
