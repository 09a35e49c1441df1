/*
 * Holds one section's name and its keys in file order; a null name marks the headerless section
 * that INIFile keeps first.
 */
using System;
using System.Collections.Generic;

namespace INIFile
{
    /// <summary>
    /// Class for reading and retrieving specific information about an INI file
    /// section.
    /// </summary>
    public class Section
    {
        /// <summary>
        /// Keys in this INI Section
        /// </summary>
        public List<Key> Keys;

        /// <summary>
        /// Name of this INI Section. If the section is not named,
        /// this value is null.
        /// </summary>
        public string Name;

        public Section()
        {
            Keys = new List<Key>();
        }

        public Section(string SectionName)
        {
            Keys = new List<Key>();
            Name = SectionName;
        }

        /// <summary>
        /// Finds a key in this section with the specified name.
        /// </summary>
        /// <param name="KeyName">Name of the key to retrieve.</param>
        public Key FindKey(string KeyName)
        {
            // Lowercases both names and returns the first match, so later keys with the same name
            // are never found; comment keys never match because their Name is null. KeyName must
            // not be null, and null is returned when nothing matches.
            foreach (Key ret in Keys)
            {
                if (ret.Name != null && ret.Name.ToLower() == KeyName.ToLower())
                    return ret;
            }

            return null;
        }
    }
}
