/*
 * The Lanlara.Xml message library through its public calls. Messages keeps its state in statics, so
 * all its tests stay in this one class, which xunit runs one test at a time, and each test uses
 * language and message names of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using Lanlara.Xml;
using Xunit;

namespace Lanlara.UpdateHelper.Tests
{
    public class MessagesTests : IDisposable
    {
        /// <summary>
        /// Each xunit test gets a fresh instance of the class, so every test writes into its own
        /// new folder under the temp path.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        static MessagesTests()
        {
            // The first lookup reads the messages of the assemblies loaded by then, and only while
            // nothing is loaded, so it comes before any test's own Load, with UpdateHelper loaded.
            GC.KeepAlive(typeof(UpdateDialog).Assembly);
            Messages.Language = "English";
        }

        public MessagesTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The recursive delete also removes the subfolder that the folder test creates.
            Directory.Delete(dir, true);
        }

        private static string Doc(string code, string language, string messages)
        {
            // Builds a one-language document in which the element name is the language code and
            // the attribute is its name. For example, Doc("gt", "GetLang", "<Exit>x</Exit>") gives
            // <Messages><gt language="GetLang"><Exit>x</Exit></gt></Messages>. The messages are
            // inserted as raw markup, not escaped.
            return string.Format("<Messages><{0} language=\"{1}\">{2}</{0}></Messages>", code, language, messages);
        }

        private string WriteFile(string name, string text)
        {
            // The name may include a subfolder, as in folder/Test.localization, and an existing
            // file is overwritten, which the reload test relies on.
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void LoadReadsReaderFileAndFolderAndStopsAtALanguageWithoutName()
        {
            // The middle element has no language attribute, so the load stops there. The first
            // language's messages are kept, but LoadAfter, which comes after it, never becomes a
            // language.
            Messages.Load(new StringReader(
                "<Messages><ld language=\"LoadLang\"><FromReader>reader</FromReader></ld>" +
                "<nameless><Skipped>x</Skipped></nameless>" +
                "<la language=\"LoadAfter\"><After>after</After></la></Messages>"), false);
            Assert.Equal("reader", Messages.Get2("FromReader", "LoadLang"));
            Assert.DoesNotContain("LoadAfter", Messages.Languages);

            // The file uses the same code and name as the reader, so its message is added to
            // LoadLang beside FromReader.
            Messages.LoadFromFile(WriteFile("single.xml", Doc("ld", "LoadLang", "<FromFile>file</FromFile>")), false);
            Assert.Equal("file", Messages.Get2("FromFile", "LoadLang"));

            Directory.CreateDirectory(Path.Combine(dir, "folder"));
            // Both files define Both, and only this one defines OnlyXml. This lets the assertions
            // show that both files are read and that the .localization text wins for a shared
            // name.
            WriteFile(Path.Combine("folder", "Messages.Test.xml"), Doc("ld", "LoadLang", "<Both>xml</Both><OnlyXml>xml</OnlyXml>"));
            WriteFile(Path.Combine("folder", "Test.localization"), Doc("ld", "LoadLang", "<Both>localization</Both>"));
            Messages.LoadFromFolder(Path.Combine(dir, "folder"), false);
            Assert.Equal("localization", Messages.Get2("Both", "LoadLang"));
            Assert.Equal("xml", Messages.Get2("OnlyXml", "LoadLang"));
        }

        [Fact]
        public void GetFallsBackToTheNameAndFormatsArguments()
        {
            Messages.Load(new StringReader(Doc("gt", "GetLang", "<Exit>Exit code {0}</Exit>")), false);
            Messages.Language = "GetLang";
            // A name missing from the current language comes back as the name itself.
            Assert.Equal("NoSuchMessage", Messages.Get("NoSuchMessage"));
            Assert.Equal("Exit code 3", Messages.Get("Exit", 3));
            // Get2 returns the stored text without filling in {0}, and an unknown language also
            // falls back to the name.
            Assert.Equal("Exit code {0}", Messages.Get2("Exit", "GetLang"));
            Assert.Equal("Exit", Messages.Get2("Exit", "NoSuchLanguage"));
        }

        [Fact]
        public void SetChangesTheCurrentOneOrEveryLanguage()
        {
            Messages.Load(new StringReader("<Messages><s1 language=\"SetOne\"><Text>one</Text></s1>" +
                "<s2 language=\"SetTwo\"><Text>two</Text></s2></Messages>"), false);
            Messages.Language = "SetOne";
            Messages.Set("Text", "current");
            // Set only changes existing names, so this adds nothing and NotThere still falls back
            // to its name.
            Messages.Set("NotThere", "ignored");
            Assert.Equal("current", Messages.Get("Text"));
            Assert.Equal("two", Messages.Get2("Text", "SetTwo"));
            Assert.Equal("NotThere", Messages.Get("NotThere"));

            Messages.Set("Text", "second", "SetTwo");
            Assert.Equal("current", Messages.Get2("Text", "SetOne"));
            Assert.Equal("second", Messages.Get2("Text", "SetTwo"));

            // A null language applies the text to every loaded language.
            Messages.Set("Text", "all", null);
            Assert.Equal("all", Messages.Get2("Text", "SetOne"));
            Assert.Equal("all", Messages.Get2("Text", "SetTwo"));
        }

        [Fact]
        public void AddLanguageAndAddMessageFillTheCurrentLanguage()
        {
            Messages.AddLanguage("ad", "AddLang");
            Messages.Language = "AddLang";
            Messages.AddMessage("Added", "first");
            // A second AddMessage for the same name replaces the text instead of failing or
            // keeping the first.
            Messages.AddMessage("Added", "second");
            Assert.Equal("second", Messages.Get("Added"));
            Assert.Equal("ad", Messages.GetLanguageCode("AddLang"));
        }

        [Fact]
        public void SaveToFileWritesTextsThatLoadFromFileReadsBack()
        {
            Messages.AddLanguage("sv", "SaveLang");
            Messages.Language = "SaveLang";
            string whole = Path.Combine(dir, "whole.xml");
            string recorded = Path.Combine(dir, "recorded.xml");
            // The third argument records the name against that file. The text holds < and & so the
            // save and load must escape and unescape them.
            Messages.AddMessage("Saved", "a < b & c", recorded);
            Messages.SaveToFile(whole);
            Messages.SaveToFile(recorded, null);

            // Changing the text first proves that the value asserted after the load came from the
            // file, not from memory.
            Messages.Set("Saved", "changed");
            Messages.LoadFromFile(whole, false);
            Assert.Equal("a < b & c", Messages.Get("Saved"));

            Messages.Set("Saved", "changed");
            Messages.LoadFromFile(recorded, false);
            Assert.Equal("a < b & c", Messages.Get("Saved"));
            // The second form writes only the names recorded for that file.
            Assert.DoesNotContain("<Done>", File.ReadAllText(recorded));
        }

        [Fact]
        public void ClearRemovesOneNameAndClearNotInKeepsOnlyTheListed()
        {
            Messages.Load(new StringReader(Doc("cl", "ClearLang", "<First>1</First><Second>2</Second><Third>3</Third>")), false);
            Messages.Language = "ClearLang";
            Messages.Clear("First");
            // After Clear the name is gone, so Get falls back to First itself, while Second stays.
            Assert.Equal("First", Messages.Get("First"));
            Assert.Equal("2", Messages.Get("Second"));
            try
            {
                Messages.ClearNotIn(new[] { "Third" });
                Assert.Equal("Second", Messages.Get("Second"));
                Assert.Equal("3", Messages.Get("Third"));
                Assert.Equal("3", Messages.Get2("Third", "ClearLang"));
                // Done comes from UpdateHelper's texts and is not listed, so getting its bare name
                // back shows that English was cleared as well.
                Assert.Equal("Done", Messages.Get2("Done", "English"));
            }
            finally
            {
                // ClearNotIn empties every language; UpdateHelper's texts come back from its assembly.
                Messages.ReloadMessages();
            }
        }

        [Fact]
        public void TheFirstLookupSkipsADynamicAssembly()
        {
            // A domain of its own, so that its first lookup finds the dynamic assembly already there.
            AppDomain domain = AppDomain.CreateDomain("Dynamic", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(DynamicDomain.LookUpBesideADynamicAssembly);
            }
            finally
            {
                // Statics live per AppDomain, so unloading drops that domain's Messages state and
                // the dynamic assembly without affecting the other tests.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Apart from this class, whose static constructor would make the first lookup.
        /// </summary>
        private static class DynamicDomain
        {
            public static void LookUpBesideADynamicAssembly()
            {
                // UpdateHelper is loaded first and the dynamic assembly is defined next, both
                // before Messages is touched, so the domain's first lookup sees both.
                GC.KeepAlive(typeof(UpdateDialog).Assembly);
                AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("DynamicForMessages"), AssemblyBuilderAccess.Run);
                // The trailing period shows the English text was read from UpdateHelper's assembly
                // despite the dynamic one.
                Assert.Equal("Done.", Messages.Get2("Done", "English"));
            }
        }

        [Fact]
        public void ReloadMessagesRereadsAFileChangedOnDisk()
        {
            string file = WriteFile("reload.xml", Doc("rl", "ReloadLang", "<Reloaded>before</Reloaded>"));
            Messages.LoadFromFile(file, false);
            // The file on disk changes after the load, so only ReloadMessages can bring "after"
            // into memory.
            WriteFile("reload.xml", Doc("rl", "ReloadLang", "<Reloaded>after</Reloaded>"));
            Messages.ReloadMessages();
            Assert.Equal("after", Messages.Get2("Reloaded", "ReloadLang"));
            // Saving after the reload writes each recorded name once.
            Messages.SaveToFile(file, null);
            // Exactly one match means the reload did not record the name for this file a second
            // time.
            Assert.Single(Regex.Matches(File.ReadAllText(file), "<Reloaded>"));
        }

        [Fact]
        public void LanguageSwitchesToUpdateHelpersRussianAndKeepsItForAnUnknownName()
        {
            Messages.Language = "Russian";
            Assert.Equal("Готово.", Messages.Get("Done"));
            // An unknown language name throws, and the assertions that follow show it leaves
            // Russian as the current language.
            Assert.Throws<KeyNotFoundException>(() => Messages.Language = "Klingon");
            Assert.Equal("Russian", Messages.Language);
            Assert.Equal("Готово.", Messages.Get("Done"));
        }
    }
}
