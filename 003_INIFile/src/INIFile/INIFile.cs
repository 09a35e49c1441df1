/*
 * Holds an INI document as an ordered list of sections of keys, and converts between that model
 * and text through the Contents property. Loading reads a file or stream into a string and assigns
 * it to Contents, whose setter clears Sections and parses the text again. Saving reads Contents,
 * whose getter rebuilds the text, and overwrites the file. The File field is shared state:
 * LoadFile(FileInfo) and SaveFile(FileInfo) record their target there, and the parameterless
 * overloads and null arguments fall back on it. Lookups match names case-insensitively and take
 * the first match, and each static helper loads a file, makes one edit and saves it back.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;

namespace INIFile
{
    /// <summary>
    /// Class that contains information about an INI file, such as path, contents, sections and keys.
    /// </summary>
    public class INIFile
    {
        /// <summary>
        /// Character that opens a section name. Default value is "[" (like "[SectionName]").
        /// </summary>
        public char SectionOpenChar;
        /// <summary>
        /// Character that closes a section name. Default value is "]" (like "[SectionName]").
        /// </summary>
        public char SectionCloseChar;
        /// <summary>
        /// Delimiting character in key value pairs. Default value is "=" (like "KeyName=KeyValue").
        /// </summary>
        public char NameValueDelimChar;
        /// <summary>
        /// Character that starts comments. Default value is ";" (like ";Comment")
        /// </summary>
        public char CommentChar;

        /// <summary>
        /// The file that the INI file class is reading from or writing to.
        /// </summary>
        public FileInfo File;

        /// <summary>
        /// The sections in this INI file. Note: Sections may have keys that do not belong to a 
        /// uniquely named section.
        /// </summary>
        public List<Section> Sections;

        #region Load/Save Methods

        /// <summary>
        /// Loads the INI file from a specific file path.
        /// </summary>
        /// <param name="File">IO.FileInfo object referring to a file that exists on the system.</param>
        public void LoadFile(FileInfo File)
        {
            // A null argument defers to the parameterless overload, which reuses the stored File
            // or throws FileNotSpecifiedException when that is null too.
            if (File == null) { LoadFile(); return; }
            this.File = File;

            string Contents;

            // OpenText reads the file as UTF-8 and throws if the file does not exist; the using
            // block releases the handle even if reading fails.
            using (var Reader = File.OpenText())
            {
                Contents = Reader.ReadToEnd();
                Reader.Close();
            }

            // Assigning through the Contents property is what fills Sections: its setter clears
            // the old sections and then parses this text.
            this.Contents = Contents;
        }

        /// <summary>
        /// Loads the INI file from the file stored in the File property.
        /// </summary>
        /// <exception cref="FileNotSpecifiedException">Thrown when the File property is null</exception>
        public void LoadFile()
        {
            // This overload calls the FileInfo overload only with a non-null value, so the two
            // cannot keep calling each other.
            if (File == null)
                throw new FileNotSpecifiedException();

            LoadFile(File);
        }

        /// <summary>
        /// Loads the INI file from a specific file path.
        /// </summary>
        /// <param name="FileName">String containing the file path to an existing system file.</param>
        public void LoadFile(string FileName)
        {
            // A null or empty path is treated like no argument and falls back on the stored File.
            if (string.IsNullOrEmpty(FileName))
            {
                LoadFile(); return;
            }

            LoadFile(new FileInfo(FileName));
        }

        /// <summary>
        /// Loads the INI file from a specific stream of data.
        /// </summary>
        /// <param name="stream">A readable stream of INI data that the INI file class will 
        /// automatically load.</param>
        public void LoadFile(Stream stream)
        {
            // A null stream also falls back on the stored File instead of failing on the stream.
            if (stream == null) 
            { LoadFile(); return; }

            string contents;

            // Disposing the StreamReader also closes the caller's stream, so the stream cannot be
            // read again after loading; unlike the file overloads, this one leaves the File field
            // unchanged.
            using (var reader = new StreamReader(stream))
            {
                contents = reader.ReadToEnd();
                reader.Close();
            }

            // Parsing happens in the Contents setter and replaces any sections loaded before.
            Contents = contents;
        }

        /// <summary>
        /// Saves the INI file to the file specified in the File Property.
        /// </summary>
        /// <exception cref="FileNotSpecifiedException">Thrown when the File property is null.</exception>
        public void SaveFile()
        {
            // Throws instead of picking a target when nothing has been loaded from or saved to a
            // file before.
            if (File == null) 
                throw new FileNotSpecifiedException();

            SaveFile(File);
        }

        /// <summary>
        /// Saves the INI file to the file specified.
        /// </summary>
        /// <param name="FileName">String containing the file path of an existing system file.</param>
        public void SaveFile(string FileName)
        {
            if (String.IsNullOrEmpty(FileName))
            { SaveFile(); return; }

            SaveFile(new FileInfo(FileName));
        }

        /// <summary>
        /// Saves the INI file to the file specified.
        /// </summary>
        /// <param name="File">IO.FileInfo object containing the file path to an existing system file.
        /// </param>
        public void SaveFile(FileInfo File)
        {
            // As with loading, a null argument means the stored File, which must then be set.
            if (File == null) 
            { SaveFile(); return; }

            // Recording the target here makes later calls to the parameterless SaveFile and
            // LoadFile use this same file.
            this.File = File;

            // CreateText creates the file or truncates an existing one, so the whole text from the
            // Contents getter replaces what was there.
            using (var Writer = File.CreateText())
            {
                Writer.Write(Contents);
                Writer.Flush();
                Writer.Close();
            }
        }
        #endregion

        #region Access Methods

        /// <summary>
        /// Finds a section in the file with the specified name.
        /// </summary>
        /// <param name="SectionName">Name of the section to retrieve.</param>
        /// <exception cref="SectionNotFoundException">Thrown when the name of the section cannot be found in this instance of INIFile.</exception>
        public Section FindSection(string SectionName)
        {
            // Walks Sections in order and returns the first match; a null SectionName matches only
            // the unnamed section, and a named section never matches null.
            foreach (Section Ret in Sections)
            {
                if (Ret.Name == null)
                {
                    if (SectionName == null)
                        return Ret;
                    else
                        continue;
                }

                // Both names are lowercased, so "Main" and "MAIN" find the same section.
                if (SectionName != null && Ret.Name.ToLower() == SectionName.ToLower())
                    return Ret;
            }

            // Callers that expect a missing section to be created or ignored must catch this, as
            // SetValue does.
            throw (new SectionNotFoundException(SectionName));
        }

        /// <summary>
        /// Finds a key of a specified name in a specified section.
        /// </summary>
        /// <param name="SectionName">Name of the section to search. To search for a key in
        /// the top, most section (which does not have a specified name), enter Nothing.
        /// </param>
        /// <param name="KeyName">Name of the key to search.</param>
        /// <exception cref="SectionNotFoundException">Thrown when the section specified
        /// cannot be found.</exception>
        public Key FindKey(string SectionName, string KeyName)
        {
            // A SectionNotFoundException from FindSection passes through, while a missing key in
            // an existing section gives null.
            var s = FindSection(SectionName);
            if (s != null)
                return s.FindKey(KeyName);
            else
                return null;
        }

        /// <summary>
        /// Gets the *first* value of a specified key in the specified section.
        /// </summary>
        /// <param name="SectionName">Name of the section containing the key. Enter 
        /// Nothing for the unnamed root section.</param>
        /// <param name="KeyName">Name of the key to find in the specified section.</param>
        /// <remarks>This routine finds the first value of the key in the section. There
        /// may be other keys in that section with the same name, but they will not
        /// be returned.
        /// </remarks>
        /// <exception cref="SectionNotFoundException">Thrown when the section specified
        /// cannot be found.</exception> 
        public string GetValue(string SectionName, string KeyName)
        {
            // Null comes back both when the key is absent and when its line had no delimiter, so
            // the caller cannot tell the two cases apart.
            var k = FindKey(SectionName, KeyName);
            if (k != null)
                return k.Value;
            else
                return null;
        }

        /// <summary>
        /// Gets the value of a key in a specified section of a specified file path.
        /// </summary>
        /// <param name="SectionName">Name of the section to search.</param>
        /// <param name="KeyName">Name of the key to search.</param>
        /// <param name="FileName">Path of the file to search.</param>
        public static string GetValue(string SectionName, string KeyName, string FileName)
        {
            // Loads the whole file for one lookup; a null or empty FileName makes the constructor
            // throw FileNotSpecifiedException, since the new instance has no File to fall back on.
            var i = new INIFile(FileName);
            return i.GetValue(SectionName, KeyName);
        }

        /// <summary>
        /// Sets a key's value.
        /// </summary>
        /// <param name="SectionName">Name of the section containing the key.</param>
        /// <param name="KeyName">Name of the key to set.</param>
        /// <param name="Value">Value of the key to set.</param>
        /// <example>
        /// oINI.SetValue("Profile", "Name", "Value");
        /// </example>
        public void SetValue(string SectionName, string KeyName, string Value)
        {
            // A null or empty key name is rejected before any section is created, so the failed
            // call leaves Sections unchanged.
            if (string.IsNullOrEmpty(KeyName))
                throw new KeyNotFoundException(KeyName);

            Section s;

            try
            {
                // A missing section is created here instead of being reported to the caller.
                s = FindSection(SectionName);
            }
            catch (SectionNotFoundException)
            {
                s = new Section(SectionName);
                // Anywhere else, the headerless keys would follow another section's keys in the
                // text and be parsed back into that section on the next load; named sections are
                // appended at the end.
                Sections.Insert(SectionName == null ? 0 : Sections.Count, s); // the unnamed section is saved first, without a header
            }

            // Only the first key with a matching name is updated; a new key is appended at the end
            // of the section.
            var k = s.FindKey(KeyName);

            if (k == null)
            {
                k = new Key();
                k.Name = KeyName;
                s.Keys.Add(k);
            }

            k.Value = Value;
        }

        /// <summary>
        /// Sets the value of a specified key in a specified section and saves it to the specified
        /// file.
        /// </summary>
        /// <param name="SectionName">Name of the section containing the key.</param>
        /// <param name="KeyName">Name of the key to set.</param>
        /// <param name="Value">Value of the key to set.</param>
        /// <param name="FileName">Name of the file to open.</param>
        /// <example>
        /// INIFile.SetValue("Profile", "Name", "Value", "C:\MyFile.ini");
        /// </example>
        public static void SetValue(string SectionName, string KeyName, string Value, string FileName)
        {
            // Loading records FileName in File, so the parameterless SaveFile writes back to the
            // same path, with blank lines and spacing rebuilt by the Contents getter.
            var i = new INIFile(FileName);
            i.SetValue(SectionName, KeyName, Value);
            i.SaveFile();
        }

        /// <summary>
        /// Deletes the specified section and all of the keys under it.
        /// </summary>
        /// <param name="SectionName">Name of the section to delete.</param>
        public void DeleteSection(string SectionName)
        {
            // Removes the section object together with all of its keys and comments; with
            // duplicate names only the first match goes.
            var s = FindSection(SectionName);
            if (s == null) return;

            Sections.Remove(s);
        }

        /// <summary>
        /// Deletes the specified section and all of the keys under it.
        /// </summary>
        /// <param name="SectionName">Name of the section to delete.</param>
        /// <param name="FileName">Name of the INI file to load and modify.</param>
        public static void DeleteSection(string SectionName, string FileName)
        {
            var i = new INIFile(FileName);
            i.DeleteSection(SectionName);
            i.SaveFile();
        }

        /// <summary>
        /// Deletes the specified key in the specified section.
        /// </summary>
        /// <param name="SectionName">Name of the section containing the key.</param>
        /// <param name="KeyName">Name of the key to delete.</param>
        public void DeleteKey(string SectionName, string KeyName)
        {
            // Only the first key matching KeyName case-insensitively is removed; duplicates
            // further down the section remain.
            var s = FindSection(SectionName);
            if (s == null) return;
            var k = s.FindKey(KeyName);

            if (k != null)
                s.Keys.Remove(k);
        }

        /// <summary>
        /// Deletes the specified key in the specified section.
        /// </summary>
        /// <param name="SectionName">Name of the section containing the key.</param>
        /// <param name="KeyName">Name of the key to delete.</param>
        /// <param name="FileName">Name of the INI file to load and modify.</param>
        public static void DeleteKey(string SectionName, string KeyName, string FileName)
        {
            var i = new INIFile(FileName);
            i.DeleteKey(SectionName, KeyName);
            i.SaveFile();
        }

        /// <summary>
        /// Renames the specified section.
        /// </summary>
        /// <param name="SectionName">Name of the section to rename.</param>
        /// <param name="NewName">Target name of the section to rename.</param>
        public void RenameSection(string SectionName, string NewName)
        {
            // Throws SectionNotFoundException if no section has SectionName.
            var s = FindSection(SectionName);
            if (s == null) return;

            // Renaming a named section to null cannot just clear its name, because the getter
            // would then write its keys without a header after the previous section; the section
            // has to end up first.
            if (NewName == null && s.Name != null)
            {
                // If an unnamed section already leads the list, the keys are appended to that
                // section's keys instead of leaving two unnamed sections.
                if (Sections[0].Name == null)
                {
                    Sections[0].Keys.AddRange(s.Keys);
                    Sections.Remove(s);
                }
                else
                {
                    // Otherwise the section moves to the front before its name is cleared.
                    Sections.Remove(s);
                    Sections.Insert(0, s);
                    s.Name = null;
                }
            }
            else
            {
                // Any other rename, including naming the unnamed section, only changes Name and
                // keeps the position; duplicate names are allowed, and FindSection then returns
                // the first.
                s.Name = NewName;
            }
        }

        /// <summary>
        /// Renames the specified section.
        /// </summary>
        /// <param name="SectionName">Name of the section to rename.</param>
        /// <param name="NewName">New name for the section to rename.</param>
        /// <param name="FileName">Name of the INI file to load and modify.</param>
        public static void RenameSection(string SectionName, string NewName, string FileName)
        {
            var i = new INIFile(FileName);
            i.RenameSection(SectionName, NewName);
            i.SaveFile();
        }

        /// <summary>
        /// Renames the specified key.
        /// </summary>
        /// <param name="SectionName">Name of the section containing the key to rename.</param>
        /// <param name="KeyName">Name of the key to rename.</param>
        /// <param name="NewName">New name for the key to rename.</param>
        public void RenameKey(string SectionName, string KeyName, string NewName)
        {
            // Renames the first matching key; a missing section throws from FindKey, while a
            // missing key is ignored.
            var k = FindKey(SectionName, KeyName);
            if (k == null) return;

            k.Name = NewName;
        }

        /// <summary>
        /// Renames the specified key.
        /// </summary>
        /// <param name="SectionName">Name of the section containing the key to rename.</param>
        /// <param name="KeyName">Name of the key to rename.</param>
        /// <param name="NewName">New name for the key to rename.</param>
        /// <param name="FileName">Name of the INI file to load and modify.</param>
        public static void RenameKey(string SectionName, string KeyName, string NewName, string FileName)
        {
            var i = new INIFile(FileName);
            i.RenameKey(SectionName, KeyName, NewName);
            i.SaveFile();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the literal contents of the INI file. Changes to the contents
        /// cause the Section and Key properties to change and vice versa.
        /// </summary>
        public string Contents
        {
            get
            {
                // Rebuilds the text from Sections on every read, so it reflects all edits but not
                // the original spacing or blank lines. Example: a section Main holding a=1 and the
                // comment x gives the lines "[Main]", "a=1", ";x" and an empty line.
                var ret = new StringBuilder();
                foreach (var s in Sections)
                {
                    // The unnamed section gets no header line, which is why it must come first for
                    // the text to parse back into the same sections.
                    if (s.Name != null)
                        ret.AppendLine(SectionOpenChar + s.Name + SectionCloseChar);

                    foreach (var k in s.Keys)
                    {
                        // Comment keys are written as the comment character plus their text, and
                        // other keys as name, delimiter and value; a null value concatenates as
                        // empty, so a key read as "flag" is written back as "flag=".
                        if (k.IsComment)
                            ret.AppendLine(CommentChar + k.Value);
                        else
                            ret.AppendLine(k.Name + NameValueDelimChar + k.Value);
                    }

                    // Each section, including the last, is followed by one empty line.
                    ret.AppendLine();
                }
                return ret.ToString();
            }
            set
            {
                // Setting replaces the whole model: old sections are cleared before parsing, and
                // null or empty text leaves Sections empty.
                Sections.Clear();
                if (String.IsNullOrEmpty(value))
                    return;

                using (var reader = new StringReader(value))
                {
                    string buf;
                    // The first line is read before the loop because the do-while body works on
                    // buf before reading the next line; non-empty text always yields at least one
                    // line, so ReadLine does not return null here.
                    buf = reader.ReadLine().Trim();
                    buf.Trim();
                    Section cur = null;
                    do
                    {
                        // Only the whole line is trimmed, so spaces around the delimiter stay in
                        // the name and value: "a = 1" gives the name "a " and the value " 1".
                        // Blank lines are skipped and not kept.
                        string trim = buf.Trim();

                        if (trim.Length > 0)
                        {
                            string prefix = trim.Substring(0, 1);
                            if (prefix == SectionOpenChar.ToString())
                            {
                                // A header without the closing character takes the rest of the
                                // line as its name, so "[Main" gives "Main"; otherwise the text
                                // after the first closing character is dropped, so "[Main] x" also
                                // gives "Main".
                                if (!trim.Contains(SectionCloseChar.ToString()))
                                    cur = new Section(trim.Substring(1, trim.Length - 1));
                                else
                                    cur = new Section(trim.Substring(1, trim.IndexOf(SectionCloseChar) - 1));

                                // Each header starts a new section even if that name was seen
                                // before, so repeated headers produce duplicate sections.
                                Sections.Add(cur);
                            }
                            else if (prefix == CommentChar.ToString())
                            {
                                // Comments or keys before the first header go into a new unnamed
                                // section, which is created once and then reused through cur.
                                if (cur == null)
                                {
                                    cur = new Section();
                                    Sections.Add(cur);
                                }

                                cur.Keys.Add(new Key(trim.Substring(1)));
                            }
                            else
                            {
                                string k, v;
                                // Splits at the first delimiter only, so "a=b=c" gives the name
                                // "a" and the value "b=c", "a=" gives an empty value, and "=x"
                                // gives an empty name.
                                if (trim.Contains(NameValueDelimChar.ToString()))
                                {
                                    k = trim.Substring(0, trim.IndexOf(NameValueDelimChar));
                                    v = trim.Substring(k.Length + 1, trim.Length - k.Length - 1);
                                }
                                else
                                {
                                    // A line without the delimiter becomes a key with a null
                                    // value, which GetValue cannot tell apart from a missing key.
                                    k = trim;
                                    v = null;
                                }

                                if (cur == null)
                                {
                                    cur = new Section(null);
                                    Sections.Add(cur);
                                }

                                cur.Keys.Add(new Key(k, v));
                            }
                        }
                        // Lines after the first are not trimmed here; the trim at the top of the
                        // loop handles them.
                        buf = reader.ReadLine();
                    } while (!(buf == null));

                    reader.Close();
                }
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Sets the default characters and an empty section list; the other constructors chain to
        /// this one, so the characters are in place before any text is parsed.
        /// </summary>
        public INIFile()
        {
            // default settings
            SectionOpenChar = '[';
            SectionCloseChar = ']';
            NameValueDelimChar = '=';
            CommentChar = ';'; 
            
            Sections = new List<Section>();
        }

        public INIFile(FileInfo File)
            : this()
        {
            // A null FileInfo makes LoadFile fall back on File, which is still null here, so it
            // throws FileNotSpecifiedException.
            LoadFile(File);
        }

        public INIFile(string FileName)
            : this()
        {
            LoadFile(FileName);
        }

        public INIFile(Stream stream)
            : this()
        {
            LoadFile(stream);
        }

        #endregion
    }
}
