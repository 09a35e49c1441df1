/*
 * Tests INIFile's parsing, lookup, editing and saving on a temp file that is written from Sample
 * before each test and deleted after. Keys that come before the first header go into a nameless
 * top section, and lines starting with ';' become comment keys inside their section. Section and
 * key names match without regard to case. Edits on an instance stay in memory until SaveFile,
 * while the static forms that take a path load, change and save the file in a single call.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    public class INIFileTests : IDisposable
    {
        /// <summary>
        /// Three sections result: the nameless top one holding a comment and name=top, Profile with
        /// a comment key first, and Other.
        /// </summary>
        const string Sample = "; top comment\nname=top\n[Profile]\n; about the profile\nName=Mario\nAge=40\n[Other]\nKey=1\n";
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own temp file written
        /// from Sample, and Dispose removes it.
        /// </summary>
        readonly string path = Path.GetTempFileName();

        public INIFileTests() { File.WriteAllText(path, Sample); }
        public void Dispose() { File.Delete(path); }

        [Fact]
        public void LoadsFromFilePathAndStreamAlike()
        {
            // The FileInfo, path and stream constructors must build the same model.
            var fromInfo = new INIFile.INIFile(new FileInfo(path));
            var fromPath = new INIFile.INIFile(path);
            var fromStream = new INIFile.INIFile(new MemoryStream(Encoding.UTF8.GetBytes(Sample)));
            foreach (var ini in new[] { fromInfo, fromPath, fromStream })
            {
                Assert.Equal(3, ini.Sections.Count);
                Assert.Null(ini.Sections[0].Name);
                Assert.Equal("top", ini.GetValue(null, "name"));
                Assert.Equal("Mario", ini.GetValue("profile", "NAME"));
                Assert.True(ini.FindSection("Profile").Keys[0].IsComment);
                // A comment key's value is the text after ';', leading space included.
                Assert.Equal(" about the profile", ini.FindSection("Profile").Keys[0].Value);
                // FindKey returns the key with its stored spelling, so a lookup with "age" gives
                // "Age"; for a missing key it returns null rather than throwing.
                Assert.Equal("Age", ini.FindKey("Profile", "age").Name);
                Assert.Null(ini.FindKey("Profile", "missing"));
            }
            // The static GetValue reads straight from a path without building an instance first.
            Assert.Equal("1", INIFile.INIFile.GetValue("Other", "Key", path));
        }

        [Fact]
        public void MissingSectionAndEmptyKeyNameThrow()
        {
            var ini = new INIFile.INIFile(path);
            // Exception types are compared by name. A missing section throws
            // SectionNotFoundException, an empty key name throws KeyNotFoundException, and saving
            // an instance made without a file throws FileNotSpecifiedException.
            Assert.Equal("SectionNotFoundException", Assert.ThrowsAny<Exception>(() => ini.GetValue("Nowhere", "Name")).GetType().Name);
            Assert.Equal("KeyNotFoundException", Assert.ThrowsAny<Exception>(() => ini.SetValue("Profile", "", "x")).GetType().Name);
            Assert.Equal("FileNotSpecifiedException", Assert.ThrowsAny<Exception>(() => new INIFile.INIFile().SaveFile()).GetType().Name);
        }

        [Fact]
        public void EditsAndSavesWithCommentsAndTopSection()
        {
            var ini = new INIFile.INIFile(path);
            // SetValue adds a key that is missing and creates a section that is missing, as with
            // City and New.
            ini.SetValue("Profile", "Name", "Luigi");
            ini.SetValue("Profile", "City", "Roma");
            ini.SetValue("New", "K", "V");
            ini.DeleteKey("Profile", "Age");
            ini.DeleteSection("Other");
            ini.RenameKey("Profile", "City", "Town");
            ini.RenameSection("New", "Renamed");
            // SaveFile writes back to the path the file was loaded from. Reloading gives the same
            // Contents, and the top comment is still the first line.
            ini.SaveFile();

            var back = new INIFile.INIFile(path);
            Assert.Equal(back.Contents, ini.Contents);
            Assert.Equal("; top comment", File.ReadAllLines(path)[0]);
            Assert.Equal("top", back.GetValue(null, "name"));
            Assert.Equal("Luigi", back.GetValue("Profile", "Name"));
            Assert.Equal("Roma", back.GetValue("Profile", "Town"));
            Assert.Null(back.FindKey("Profile", "Age"));
            Assert.True(back.FindSection("Profile").Keys[0].IsComment);
            Assert.Equal("V", back.GetValue("Renamed", "K"));
            // FindSection throws for a deleted section, unlike FindKey, which returns null.
            Assert.ThrowsAny<Exception>(() => back.FindSection("Other"));

            // a key set in no section, in a file without a top section, stays out of the named ones
            var noTop = new INIFile.INIFile(new MemoryStream(Encoding.UTF8.GetBytes("[A]\nx=1\n")));
            // With no top section, a key set in the null section creates one. Reparsing the
            // serialized text finds y outside A, so the new top section is written before the
            // first header.
            noTop.SetValue(null, "y", "2");
            noTop.Contents = noTop.Contents;
            Assert.Equal("2", noTop.GetValue(null, "y"));
            Assert.Null(noTop.FindKey("A", "y"));
        }

        [Fact]
        public void RenameSectionToNullMergesIntoTopSection()
        {
            var ini = new INIFile.INIFile(path);
            // Renaming a section to null merges its keys into the top section, taking the count
            // from 3 to 2; renaming the top section to null changes nothing.
            ini.RenameSection("Other", null);
            Assert.Equal(2, ini.Sections.Count);
            Assert.Equal("1", ini.GetValue(null, "Key"));
            ini.RenameSection(null, null);
            Assert.Equal("top", ini.GetValue(null, "name"));

            var noTop = new INIFile.INIFile(new MemoryStream(Encoding.UTF8.GetBytes("[A]\nx=1\n")));
            // In a file with no top section, renaming to null turns the section into the top one
            // at index 0.
            noTop.RenameSection("A", null);
            Assert.Null(noTop.Sections[0].Name);
            Assert.Equal("1", noTop.GetValue(null, "x"));
        }

        [Fact]
        public void StaticPerFileFormsSaveTheFile()
        {
            // Each static call loads, edits and saves the file, so each call sees the change
            // before it. The key rename, section rename and deletion remove Other, leaving the top
            // section and Profile.
            INIFile.INIFile.SetValue("Profile", "Name", "Anna", path);
            INIFile.INIFile.DeleteKey("Profile", "Age", path);
            INIFile.INIFile.RenameKey("Other", "Key", "Code", path);
            INIFile.INIFile.RenameSection("Other", "Codes", path);
            INIFile.INIFile.DeleteSection("Codes", path);
            var back = new INIFile.INIFile(path);
            Assert.Equal("Anna", back.GetValue("Profile", "Name"));
            Assert.Null(back.FindKey("Profile", "Age"));
            Assert.Equal(2, back.Sections.Count);
        }

        [Fact]
        public void ContentsSetterReplacesSections()
        {
            var ini = new INIFile.INIFile(path);
            // The Contents setter replaces every section with the parse of the string; an empty
            // string leaves no sections at all, not even an empty top one.
            ini.Contents = "[Only]\na=b";
            Assert.Single(ini.Sections);
            Assert.Equal("b", ini.GetValue("Only", "a"));
            ini.Contents = "";
            Assert.Empty(ini.Sections);
        }
    }
}
