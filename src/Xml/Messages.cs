/*
 * Keeps localized message texts in static dictionaries, one per language, and looks them up by
 * message name. In a source document each child of the root is a language: its element name is the
 * language code and its language attribute is the language name. Each grandchild's element name
 * and inner text give a message name and its text, as in <Messages><lng
 * language="English"><Done>Done.</Done></lng></Messages>. Nothing is read until the first lookup
 * or language change calls LoadIfNeeded. currentMessagesPool is the same dictionary object as its
 * entry in messagesPool, so edits through either are seen by both, and messagesInFiles records
 * which names each source supplied so that saving and reloading can work per source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web;
using System.Xml;

namespace Lanlara.Xml
{
    /// <summary>
    /// Класс для хранения мультиязычных сообщений в логах
    /// </summary>
    public class Messages
    {
        public const string localizationFileExtension = @".localization";

        #region fields

        /// <summary>
        /// Maps a language name (the language attribute) to its code (the element name); the first
        /// registration of a name is kept.
        /// </summary>
        private static readonly Dictionary<string, string> langNamesToCodes =
            new Dictionary<string, string>();

        /// <summary>
        /// Keyed by language code; each value maps a message name to its text.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> messagesPool =
            new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Starts as an empty placeholder, so Get returns names unchanged until a language is
        /// chosen.
        /// </summary>
        private static Dictionary<string, string> currentMessagesPool = new Dictionary<string, string>();

        /// <summary>
        /// Maps a source path (a file or an assembly location) to the names read from it; documents
        /// read through Load(TextReader) are not recorded.
        /// </summary>
        private static readonly Dictionary<string, List<string>> messagesInFiles =
            new Dictionary<string, List<string>>();

        private static string currentLanguage;

        #endregion

        #region methods

        /// <summary>
        /// An unknown name comes back unchanged, so a missing translation shows its key, e.g.
        /// "WillClosing".
        /// </summary>
        public static string Get(string Name)
        {
            LoadIfNeeded();
            string result;
            if (!currentMessagesPool.TryGetValue(Name, out result))
            {
                result = Name;
            }
            return result;
        }

        /// <summary>
        /// Looks up by language name instead of by code; an unknown language or a missing name
        /// returns Name itself.
        /// </summary>
        public static string Get2(string Name, string language)
        {
            LoadIfNeeded();
            string result;
            string langCode = langNamesToCodes.ContainsKey(language) ? langNamesToCodes[language] : null;
            if (string.IsNullOrEmpty(langCode) ||
                !messagesPool[langCode].TryGetValue(Name, out result))
            {
                result = Name;
            }
            return result;
        }

        /// <summary>
        /// The stored text is used as a composite format string: the text "Exit code {0}" with the
        /// argument 3 gives "Exit code 3".
        /// </summary>
        public static string Get(string Name, params object[] list)
        {
            string format = Get(Name);
            return String.Format(format, list);
        }

        /// <summary>
        /// Replaces only an existing entry of the current language; unknown names are ignored.
        /// </summary>
        public static void Set(string Name, string newValue)
        {
            LoadIfNeeded();
            if (currentMessagesPool.ContainsKey(Name))
            {
                currentMessagesPool[Name] = newValue;
            }
        }

        /// <summary>
        /// A null or empty language updates every language that already has the name. Otherwise
        /// only the named language is updated, and an unknown language is ignored.
        /// </summary>
        public static void Set(string Name, string newValue, string language)
        {
            LoadIfNeeded();
            if (!string.IsNullOrEmpty(language))
            {
                var langCode = langNamesToCodes.ContainsKey(language) ? langNamesToCodes[language] : null;
                if (!string.IsNullOrEmpty(langCode))
                {
                    if (messagesPool[langCode].ContainsKey(Name))
                    {
                        messagesPool[langCode][Name] = newValue;
                    }
                }
            }
            else
            {
                foreach (string lang in langNamesToCodes.Keys)
                {
                    if (messagesPool[langNamesToCodes[lang]].ContainsKey(Name))
                    {
                        messagesPool[langNamesToCodes[lang]][Name] = newValue;
                    }
                }
            }
        }

        /// <summary>
        /// Hooked up by LoadIfNeeded, so assemblies loaded later add their embedded messages.
        /// </summary>
        private static void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            LoadFromAssembly(args.LoadedAssembly,false);
        }

        public static void LoadFromFile(string path, bool replaceMessages)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the document are not
            // fetched.
            doc.XmlResolver = null;
            doc.Load(path);
            LoadDocument(doc, path, replaceMessages);
        }

        public static void Load(TextReader reader, bool replaceMessages)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(reader);
            LoadDocument(doc, null, replaceMessages);
        }

        /// <summary>
        /// Reads only manifest resources whose names start with "Lanlara.", end with ".xml" and
        /// contain "Messages" after the first character, and records all of them under the
        /// assembly's location. A null stream leaves the document empty, so LoadDocument adds
        /// nothing. A dynamic assembly has no manifest resources to read and is skipped.
        /// </summary>
        private static void LoadFromAssembly(Assembly assembly,bool replaceMessages)
        {
            if (assembly.IsDynamic) return;
            foreach (string resName in assembly.GetManifestResourceNames())
            {
                if (resName.StartsWith(@"Lanlara.") && resName.EndsWith(@".xml") &&
                    resName.IndexOf("Messages", StringComparison.Ordinal) > 0)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    using (Stream stream = assembly.GetManifestResourceStream(resName))
                    {
                        if (stream != null)
                            doc.Load(stream);
                    }
                    LoadDocument(doc, assembly.Location,replaceMessages);
                }
            }
        }

        /// <summary>
        /// A text always overwrites an earlier one with the same name, so the last source loaded
        /// wins, and a name already in the source's list is not appended again, whatever
        /// replaceMessages says, so a reload does not record it twice.
        /// </summary>
        private static void LoadDocument(XmlDocument doc, string fileName, bool replaceMessages)
        {
            if (doc.DocumentElement != null)
                foreach (XmlNode node in doc.DocumentElement)
                {
                    string code = node.Name;
                    XmlAttribute languageAttr = null;
                    if (node.Attributes != null)
                        foreach (XmlAttribute attribute in node.Attributes)
                        {
                            if (attribute.Name.Equals("language"))
                            {
                                languageAttr = attribute;
                                break;
                            }
                        }
                    // A language element without a language attribute ends the whole load here, so
                    // later elements in the document are not read.
                    if (languageAttr == null) return;

                    string language = languageAttr.Value;
                    // If a name arrives later with a different code, the name keeps its first code
                    // while the new code still gets its own pool.
                    if (!langNamesToCodes.ContainsKey(language))
                    {
                        langNamesToCodes[language] = code;
                    }
                    Dictionary<string, string> wordsForLanguage;
                    if (messagesPool.ContainsKey(code))
                    {
                        wordsForLanguage = messagesPool[code];
                    }
                    else
                    {
                        wordsForLanguage = new Dictionary<string, string>();
                        // A pool created for the language already chosen becomes current at once.
                        if (language.Equals(currentLanguage))
                        {
                            currentMessagesPool = wordsForLanguage;
                        }
                        messagesPool[code] = wordsForLanguage;
                    }
                    foreach (XmlNode wordNode in node.ChildNodes)
                    {
                        wordsForLanguage[wordNode.Name] = wordNode.InnerText;
                        if (!string.IsNullOrEmpty(fileName))
                        {
                            if (!messagesInFiles.ContainsKey(fileName))
                            {
                                messagesInFiles.Add(fileName, new List<string>());
                            }
                            if (!messagesInFiles[fileName].Contains(wordNode.Name))
                            {
                                messagesInFiles[fileName].Add(wordNode.Name);
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// Loads only while messagesPool is empty. Embedded resources come first, then
        /// Messages*.xml and *.localization files beside this assembly, then the Scripts subfolder,
        /// so file texts override embedded texts with the same name.
        /// </summary>
        private static void LoadIfNeeded()
        {
            if (messagesPool.Count == 0)
            {
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string scriptsDir = dir + @"\Scripts";
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    LoadFromAssembly(assembly,false);
                }
                if (dir != null)
                {
                    foreach (string fileName in Directory.GetFiles(dir, @"Messages*.xml"))
                    {
                        LoadFromFile(fileName, false);
                    }

                    foreach (string fileName in Directory.GetFiles(dir, "*" + localizationFileExtension))
                    {
                        LoadFromFile(fileName, false);
                    }
                }
                LoadFromFolder(scriptsDir, false);

                // Subscribed only after the first load, and once however often a load finds nothing.
                AppDomain.CurrentDomain.AssemblyLoad -= CurrentDomain_AssemblyLoad;
                AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;
            }
        }

        /// <summary>
        /// A null or missing folder is skipped; Messages*.xml files load before *.localization
        /// files, so the latter win on equal names.
        /// </summary>
        public static void LoadFromFolder(string folder, bool replaceMessages)
        {
            if (folder != null)
            {
                if (Directory.Exists(folder))
                {
                    foreach (string fileName in Directory.GetFiles(folder, @"Messages*.xml"))
                    {
                        LoadFromFile(fileName, replaceMessages);
                    }

                    foreach (string fileName in Directory.GetFiles(folder, "*" + localizationFileExtension))
                    {
                        LoadFromFile(fileName, replaceMessages);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for an unregistered name instead of throwing.
        /// </summary>
        public static string GetLanguageCode(string language)
        {
            return !langNamesToCodes.ContainsKey(language) ? null : langNamesToCodes[language];
        }

        /// <summary>
        /// Adds or replaces the text in the current language only.
        /// </summary>
        public static void AddMessage(string name, string value)
        {
            if (!currentMessagesPool.ContainsKey(name))
            {
                currentMessagesPool.Add(name, value);
            }
            else
            {
                currentMessagesPool[name] = value;
            }
        }

        /// <summary>
        /// The source is recorded only when the name is new; updating an existing name leaves
        /// messagesInFiles unchanged.
        /// </summary>
        public static void AddMessage(string name, string value, string fileName)
        {
            if (!currentMessagesPool.ContainsKey(name))
            {
                currentMessagesPool.Add(name, value);
                if (!string.IsNullOrEmpty(fileName))
                {
                    if (!messagesInFiles.ContainsKey(fileName))
                    {
                        messagesInFiles.Add(fileName, new List<string>());
                    }
                    if (!messagesInFiles[fileName].Contains(name))
                    {
                        messagesInFiles[fileName].Add(name);
                    }
                }
            }
            else
            {
                currentMessagesPool[name] = value;
            }
        }

        /// <summary>
        /// Registers the name if it is new and creates an empty pool for a new code, which becomes
        /// current if the name matches the chosen language.
        /// </summary>
        public static void AddLanguage(string languageCode, string languageName)
        {
            if (!langNamesToCodes.ContainsKey(languageName))
            {
                langNamesToCodes[languageName] = languageCode;
            }

            if (!messagesPool.ContainsKey(languageCode))
            {
                Dictionary<string, string> wordsForLanguage = new Dictionary<string, string>();
                if (languageName.Equals(currentLanguage))
                {
                    currentMessagesPool = wordsForLanguage;
                }
                messagesPool[languageCode] = wordsForLanguage;
            }
        }

        /// <summary>
        /// Setting the attributes to Archive alone clears flags such as read-only, so the writer
        /// can overwrite the file. Every language and message is written in the load format. Texts
        /// are HTML-encoded, but names and codes are written unchanged as element names, so they
        /// must already be valid XML names.
        /// </summary>
        public static void SaveToFile(string fileName)
        {
            if (File.Exists(fileName))
            {
                File.SetAttributes(fileName, FileAttributes.Archive);
            }
            using (var streamWriter = new StreamWriter(fileName, false))
            {
                streamWriter.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8"" ?>");
                streamWriter.WriteLine("\t" + @"<Messages>");
                foreach (string lang in langNamesToCodes.Keys)
                {
                    streamWriter.WriteLine("\t\t" + string.Format(@"<{0} language=""{1}"">", langNamesToCodes[lang], lang));
                    foreach (string message in messagesPool[langNamesToCodes[lang]].Keys)
                    {
                        streamWriter.WriteLine("\t\t\t" + string.Format(@"<{0}>{1}</{0}>",message,HttpUtility.HtmlEncode(messagesPool[langNamesToCodes[lang]][message])));
                    }
                    streamWriter.WriteLine("\t\t" + string.Format(@"</{0}>", langNamesToCodes[lang]));
                }
                streamWriter.WriteLine("\t" + @"</Messages>");
            }
        }

        /// <summary>
        /// Writes the same format, limited to the names recorded for fileName in recorded order
        /// and, per language, to those that exist there; a fileName with no record writes nothing.
        /// </summary>
        public static void SaveToFile(string fileName, string originalFileName)
        {
            if (messagesInFiles.ContainsKey(fileName))
            {
                if (File.Exists(fileName))
                {
                    File.SetAttributes(fileName, FileAttributes.Archive);
                }
                using (var streamWriter = new StreamWriter(fileName, false))
                {
                    streamWriter.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8"" ?>");
                    streamWriter.WriteLine("\t" + @"<Messages>");
                    foreach (string lang in langNamesToCodes.Keys)
                    {
                        streamWriter.WriteLine("\t\t" + string.Format(@"<{0} language=""{1}"">", langNamesToCodes[lang], lang));
                        foreach (string message in messagesInFiles[fileName])
                        {
                            if (messagesPool[langNamesToCodes[lang]].ContainsKey(message))
                            {
                                streamWriter.WriteLine("\t\t\t" + string.Format(@"<{0}>{1}</{0}>",
                                    message, 
                                    HttpUtility.HtmlEncode(messagesPool[langNamesToCodes[lang]][message])
                                    )
                                    );
                            }
                        }
                        streamWriter.WriteLine("\t\t" + string.Format(@"</{0}>", langNamesToCodes[lang]));
                    }
                    streamWriter.WriteLine("\t" + @"</Messages>");
                }
            }
        }

        /// <summary>
        /// Removes the name from every language, the current pool and every source record; an
        /// absent name is ignored.
        /// </summary>
        public static void Clear(string name)
        {
            foreach (string lang in langNamesToCodes.Keys)
            {
                messagesPool[langNamesToCodes[lang]].Remove(name);
            }
            currentMessagesPool.Remove(name);
            foreach (string file in messagesInFiles.Keys)
            {
                messagesInFiles[file].Remove(name);
            }
        }

        /// <summary>
        /// Keeps only the listed names. It copies the surviving entries into temporary
        /// dictionaries, then clears and refills the live ones in place, so currentMessagesPool
        /// stays the same object as its messagesPool entry. A name listed twice makes
        /// Dictionary.Add throw ArgumentException, and source records that hold none of the listed
        /// names stay as they were.
        /// </summary>
        public static void ClearNotIn(IEnumerable<string> messages)
        {
            Dictionary<string, Dictionary<string, string>> messagesTmp =
                new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, List<string>> messagesInFilesTmp = new Dictionary<string, List<string>>();
            Dictionary<string, string> currentMessagesPoolTmp = new Dictionary<string, string>();
            foreach (string message in messages)
            {
                foreach (string lang in langNamesToCodes.Keys)
                {
                    if (messagesPool[langNamesToCodes[lang]].ContainsKey(message))
                    {
                        if (!messagesTmp.ContainsKey(langNamesToCodes[lang]))
                        {
                            messagesTmp.Add(langNamesToCodes[lang], new Dictionary<string, string>());
                        }
                        messagesTmp[langNamesToCodes[lang]].Add(message,
                            messagesPool[langNamesToCodes[lang]][message]);
                    }
                }
                if (currentMessagesPool.ContainsKey(message))
                {
                    currentMessagesPoolTmp.Add(message, currentMessagesPool[message]);
                }
                foreach (string file in messagesInFiles.Keys)
                {
                    if (messagesInFiles[file].Contains(message))
                    {
                        if (!messagesInFilesTmp.ContainsKey(file))
                        {
                            messagesInFilesTmp.Add(file, new List<string>());
                        }
                        messagesInFilesTmp[file].Add(message);
                    }
                }
            }
            foreach (string lang in langNamesToCodes.Keys)
            {
                messagesPool[langNamesToCodes[lang]].Clear();
                if (!messagesTmp.ContainsKey(langNamesToCodes[lang]))
                    continue;
                foreach (string message in messagesTmp[langNamesToCodes[lang]].Keys)
                {
                    messagesPool[langNamesToCodes[lang]].Add(message, messagesTmp[langNamesToCodes[lang]][message]);
                }
            }
            currentMessagesPool.Clear();
            foreach (string message in currentMessagesPoolTmp.Keys)
            {
                currentMessagesPool.Add(message, currentMessagesPoolTmp[message]);
            }
            foreach (string file in messagesInFilesTmp.Keys)
            {
                messagesInFiles[file].Clear();
                messagesInFiles[file].AddRange(messagesInFilesTmp[file]);
            }
        }

        /// <summary>
        /// Re-reads every recorded source with replaceMessages true. A path that fails to load as
        /// XML is tried as an assembly, and if both fail the source is skipped.
        /// </summary>
        public static void ReloadMessages()
        {
            foreach (string file in messagesInFiles.Keys)
            {
                try
                {
                    LoadFromFile(file, true);
                }
                catch
                {
                   try 
                   {
                        LoadFromAssembly(Assembly.LoadFrom(file), true);
                   }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns a snapshot of the registered language names in dictionary order.
        /// </summary>
        public static string[] Languages
        {
            get
            {
                string[] langs = new string[langNamesToCodes.Keys.Count];
                int i = 0;
                foreach (string lang in langNamesToCodes.Keys)
                {
                    langs[i++] = lang;
                }
                return langs;
            }
        }

        /// <summary>
        /// Setting a value loads messages if needed and switches the current pool only when the
        /// name changes. A name that no loaded source registered makes the lookup throw
        /// KeyNotFoundException, and the previous language stays active.
        /// </summary>
        public static string Language
        {
            get { return currentLanguage; }
            set
            {
                LoadIfNeeded();
                if (currentLanguage == null || !currentLanguage.Equals(value))
                {
                    currentMessagesPool = messagesPool[langNamesToCodes[value]];
                    currentLanguage = value;
                }
            }
        }
        
        #endregion
    }
}
