/*
 * Loads the plugin's metadata once, when the class is first used, from a zip archive beside the
 * assembly named after the plugin's short name. The static constructor fills the kind table,
 * parses the archive's meta.csv entry into options, languages, event groups, event types, texts
 * and event/state translations, then loads the archive's .ico entries as icons. Ids for event
 * groups, event types and icons are name-based GUIDs under one private namespace GUID, so the same
 * name always yields the same id. Event groups and types are stored untranslated and copied into
 * per-culture collections on first request, with their names looked up through getText.
 */
using Logos.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using VideoOS.Platform.Data;

namespace SPCMipPlugin.Utility
{
    public static class MetaConfig
    {
        /// <summary>
        /// Keys are stored upper-cased by ReadData, so option lookups ignore case as long as
        /// callers upper-case too, which GetGlobalOptionBool does.
        /// </summary>
        private static Dictionary<string, string> allGlobalOptions = new Dictionary<string, string>();
        public static Dictionary<string, eventConvert> allEventTrans = new Dictionary<string, eventConvert>();
        public static Dictionary<string, stateConvert> allStateTrans = new Dictionary<string, stateConvert>();
        public static Dictionary<int, languageDefinition> allLanguages = new Dictionary<int, languageDefinition>();
        /// <summary>
        /// Untranslated groups from meta.csv; their Name holds a text id, not display text.
        /// </summary>
        static Collection<EventGroup> initialEventGroups = new Collection<EventGroup>();
        /// <summary>
        /// Cache of translated group collections keyed by culture name, built on first request for
        /// each culture.
        /// </summary>
        static Dictionary<string, Collection<EventGroup>> knownEventGroups = new Dictionary<string, Collection<EventGroup>>();
        static Collection<EventType> initialEventTypes = new Collection<EventType>();
        static Dictionary<string, Collection<EventType>> knownEventTypes = new Dictionary<string, Collection<EventType>>();
        /// <summary>
        /// Namespace GUID for every name-based id made here; changing it changes all event, group
        /// and icon ids.
        /// </summary>
        static Guid privateGuid = SPCMipPluginConfiguration.CreateGUIDPrivate;
        /// <summary>
        /// Maps the item type names used in meta.csv eventtype rows to kind GUIDs; lookups are
        /// exact and case-sensitive.
        /// </summary>
        static Dictionary<string, Guid> kindDict = new Dictionary<string, Guid>();
        static Dictionary<string, Icon> AllIcons = new Dictionary<string, Icon>();
        static Dictionary<string, string> AllTexts = new Dictionary<string, string>();

        static MetaConfig()
        {
            kindDict.Add("PANEL", SPCMipPluginConfiguration.SPCMipPanelKind);
            kindDict.Add("ZONE", SPCMipPluginConfiguration.SPCMipZoneKind);
            kindDict.Add("AREA", SPCMipPluginConfiguration.SPCMipAreaKind);
            kindDict.Add("DOOR", SPCMipPluginConfiguration.SPCMipDoorKind);
            kindDict.Add("OUTPUT", SPCMipPluginConfiguration.SPCMipOutputKind);

            // kindDict must be filled before ReadData, because eventtype rows resolve their kind
            // through it.
            ReadData();
            LoadIcons();
        }

        public static Guid GetKindFromType(string itemType)
        {
            // An unknown type name throws KeyNotFoundException rather than returning an empty
            // GUID.
            return kindDict[itemType];
        }

        public static Guid IconID(string icon)
        {
            return GenerateID(icon);
        }

        public static Guid GenerateID(string txt)
        {
            // Deterministic: the same text always gives the same GUID, so ids computed at
            // different times match.
            return GuidUtility.Create(privateGuid, txt);
        }
        public static System.Drawing.Image GetIconImage(string iconName)
        {
            // An unknown name throws here, unlike GetIcon; the 16x16 icon is disposed once it has
            // been turned into a bitmap.
            using (var icon = new Icon(AllIcons[iconName], new Size(16, 16)))
            {
                return icon.ToBitmap();
            }
        }

        public static Icon GetIcon(string iconName)
        {
            Icon icon = null;
            // TryGetValue sets icon to null when the name is missing, so callers get null rather
            // than an exception.
            AllIcons.TryGetValue(iconName, out icon);
            return icon;
        }

        public static Dictionary<Guid, Icon> GetIconsForType(string typeName)
        {
            int c = 0;
            PluginTrace.Trace("GetIconsForType : " + typeName);
            Dictionary<Guid, Icon> dic = new Dictionary<Guid, Icon>();
            foreach (string icon in AllIcons.Keys)
            {
                // Case-insensitive substring match, e.g. typeName "door" matches an icon named
                // "DoorOpen"; several icons can match.
                if (icon.ToUpperInvariant().Contains(typeName.ToUpperInvariant()))
                {
                    c++;
                    PluginTrace.Trace(c.ToString() + "   Adding: " + icon + "/" + IconID(icon).ToString());
                    // Keyed by the same GUID IconID returns, so callers can match these entries to
                    // ids computed elsewhere.
                    dic.Add(IconID(icon), AllIcons[icon]);
                }
            }

            return dic;
        }


        private static void LoadIcons()
        {
            string fileName = string.Format("{0}\\{1}.data", System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), SPCMipPluginConfiguration.PluginNameShort);
            try
            {
                PluginTrace.Trace("reading icons from : " + fileName);
                // Each .ico entry is written to its own random temp folder because the Icon
                // constructor used below reads from a file path.
                string picPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(picPath);

                using (ZipArchive archive = ZipFile.OpenRead(fileName))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        PluginTrace.Trace("reading icons entry : " + entry.FullName);
                        if (entry.FullName.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                        {
                            PluginTrace.Trace("reading icon : " + entry.Name);
                            string destFileName = Path.Combine(picPath, entry.Name);
                            entry.ExtractToFile(destFileName);
                            string name = Path.GetFileNameWithoutExtension(destFileName);
                            Icon iconimg = new Icon(destFileName);
                            // The key is the entry's file name without extension; two entries with
                            // the same name in different folders make Add throw, which ends
                            // loading while keeping the icons already added.
                            AllIcons.Add(name, iconimg);
                            File.Delete(destFileName);
                        }
                    }
                }
                Directory.Delete(picPath);
            }
            catch(Exception ex)
            {
                PluginTrace.TraceError("Error reading icons: " + ex.Message);
            }
        }

        public static Collection<EventGroup> GetKnownEventGroups(CultureInfo culture)
        {
            // Caches by culture name, so repeated calls for one culture return the same collection
            // instance.
            if (!knownEventGroups.ContainsKey(culture.Name))
            {
                Collection<EventGroup> eventCollection = new Collection<EventGroup>();
                foreach (EventGroup group in initialEventGroups)
                {
                    // A new group with the same ID is created so the untranslated original stays
                    // unchanged for other cultures.
                    eventCollection.Add(new EventGroup()
                    {
                        ID = group.ID,
                        Name = getText(group.Name, culture.Name)
                    });

                    string txt = string.Format("NEW EVENT GROUP: {0} / {1} ", group.ID, getText(group.Name, culture.Name));
                    PluginTrace.Trace("GetKnownEventGroups - " + txt);
                }
                knownEventGroups.Add(culture.Name, eventCollection);
            }
            return knownEventGroups[culture.Name];
        }

        public static Collection<EventType> GetKnownEventTypes(CultureInfo culture)
        {
            if (!MetaConfig.knownEventTypes.ContainsKey(culture.Name))
            {
                Collection<EventType> eventCollection = new Collection<EventType>();
                foreach (EventType type in initialEventTypes)
                {
                    eventCollection.Add(new EventType()
                    {
                        ID = type.ID,
                        GroupID = type.GroupID,
                        DefaultSourceKind = type.DefaultSourceKind,
                        SourceKinds = new List<Guid>() { type.DefaultSourceKind },
                        Message = getText(type.Message, culture.Name)
                    });
                    string txt = string.Format("NEW EVENT TYPE: {0} / {1} / {2} / {3}",  type.ID, type.GroupID, type.DefaultSourceKind, getText(type.Message, culture.Name));
                    PluginTrace.Trace("GetKnownEventTypes - " + txt);
                }
                knownEventTypes.Add(culture.Name, eventCollection);
            }
            return knownEventTypes[culture.Name];
        }

  
        /// <summary>
        /// Tries the requested language, then en-US, then returns the id itself, e.g.
        /// ("Alarm","de-DE") checks "Alarm.de-DE", then "Alarm.en-US", else "Alarm".
        /// </summary>
        public static string getText(string id, string lang)
        {
            if (AllTexts.ContainsKey(id + "." + lang))
                return AllTexts[id + "." + lang];

            if (AllTexts.ContainsKey(id + ".en-US"))
                return AllTexts[id + ".en-US"];

            return id;
        }

        public static string getText(string id)
        {
            // In the Builder environment English is always used; elsewhere the current UI culture
            // decides.
            if (VideoOS.Platform.EnvironmentManager.Instance.EnvironmentType == VideoOS.Platform.EnvironmentType.Builder)
            {
                return getText(id, "en-US");
            }
            return getText(id, Thread.CurrentThread.CurrentUICulture.Name);
        }

        public static bool GetGlobalOptionBool(string optionName)
        {
            bool trueFalse = false;
            PluginTrace.Trace("GetGlobalOptionBool: " + optionName);
            try
            {
                string val = "0";
                // TryGetValue sets val to null when the option is missing, which the null check
                // then turns into false.
                allGlobalOptions.TryGetValue(optionName.ToUpperInvariant(), out val);
                if (val == null)
                {
                    trueFalse = false;
                }
                else
                {
                    // "1" and "Y" must match exactly, while "true" matches in any case.
                    trueFalse = (val == "1" || val == "Y" || val.ToUpperInvariant() == "TRUE");
                }
                PluginTrace.Trace("GetGlobalOptionBool: " + trueFalse.ToString());
            }
            catch (Exception myException)
            {
                PluginTrace.Trace("GetGlobalOptionBool exception: " + myException.Message);
            }
            return trueFalse;
        }

        private static void ReadData()
        {
            string[] allvalues =  new string[] { };
            string fileName = string.Format("{0}\\{1}.data", System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), SPCMipPluginConfiguration.PluginNameShort);
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(fileName))
                {
                    using (Stream stream = archive.GetEntry("meta.csv").Open())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string content = reader.ReadToEnd();
                            // Splitting on both newline characters with empty entries removed lets
                            // CRLF and LF line endings both work; if reading failed, allvalues
                            // stays empty and nothing is loaded.
                            allvalues = content.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginTrace.TraceError("Error reading config: " + ex.Message);
            }
            // Each line is split on ';' and its first field names the record type, compared
            // case-insensitively. Add throws on a repeated key, and because this loop is outside
            // the try, that exception leaves the static constructor.
            foreach (string val in allvalues)
            {
                string[] split = val.Split(';');
                if (split[0].ToLowerInvariant() == "option")
                {
                    allGlobalOptions.Add(split[1].ToUpperInvariant(), split[2]);
                }
                if (split[0].ToLowerInvariant() == "language")
                {
                    int value = -1;
                    // TryParse leaves value at 0 when parsing fails, so only negative ids are
                    // skipped.
                    Int32.TryParse(split[1], out value);
                    if (value >= 0)
                    {
                        allLanguages.Add(value, new languageDefinition { id = value, language = split[2], languageCode = split[3] });
                    }
                }
                if (split[0].ToLowerInvariant() == "eventgroup")
                {
                    initialEventGroups.Add(new EventGroup()
                    {
                        ID = GuidUtility.Create(privateGuid, split[1]),
                        Name = split[1]
                    });
                }
                if (split[0].ToLowerInvariant() == "eventtype")
                {
                    // The event type's Message keeps its name as a text id; the kind in field 3
                    // must be a kindDict key.
                    initialEventTypes.Add(new EventType()
                    {
                        ID = GuidUtility.Create(privateGuid, split[1]),
                        GroupID = GuidUtility.Create(privateGuid, split[2]),
                        DefaultSourceKind = kindDict[split[3]],
                        SourceKinds = new List<Guid>() { (kindDict[split[3]]) },
                        Message = split[1]
                    });
                }
                if (split[0].ToLowerInvariant() == "text")
                {
                    // The key is "id.language", the form getText looks up; a repeated key keeps
                    // the last value.
                    AllTexts[string.Format("{0}.{1}", split[1], split[2])] = split[3];
                }
                if (split[0].ToLowerInvariant() == "eventtranslation")
                {
                    string[] events = split[2].Split('-');
                    // Field 2 is either one code or a range "from-to", e.g. "100-102" adds keys
                    // "100", "101" and "102", all with the same kind and event type; if from
                    // exceeds to, nothing is added.
                    if (events.Length == 1)
                    {
                        allEventTrans.Add(split[2], new eventConvert() { kind = split[1], eventType = split[3] });
                    }
                    else
                    {
                        int from = Int32.Parse(events[0]);
                         int to = Int32.Parse(events[1]);
                        for (int i = from; i <= to; i++)
                        {
                            allEventTrans.Add(i.ToString(), new eventConvert() { kind = split[1], eventType = split[3] });
                        }

                    }
                }
                if (split[0].ToLowerInvariant() == "statetranslation")
                {
                    string[] states = split[2].Split('-');
                    if (states.Length == 1)
                    {
                        // State rows carry a fifth field, the state value, stored with the kind
                        // and state type.
                        allStateTrans.Add(split[2], new stateConvert() { kind = split[1], stateType = split[3], stateValue = split[4] });
                    }
                    else
                    {
                        int from = Int32.Parse(states[0]);
                        int to = Int32.Parse(states[1]);
                        for (int i = from; i <= to; i++)
                        {
                            allStateTrans.Add(i.ToString(), new stateConvert() { kind = split[1], stateType = split[3], stateValue = split[4] });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Result of mapping an event code from eventtranslation rows: the item kind name and event
        /// type name.
        /// </summary>
        public class eventConvert
        {
            public string kind;
            public string eventType;
        }
        /// <summary>
        /// Result of mapping a state code from statetranslation rows: kind name, state type and
        /// state value.
        /// </summary>
        public class stateConvert
        {
            public string kind;
            public string stateType;
            public string stateValue;
        }

        public class languageDefinition
        {
            public int id;
            public string language;
            public string languageCode;

            /// <summary>
            /// Returns the display name, so formatting the object as text shows the language name.
            /// </summary>
            public override string ToString()
            {
                return this.language;
            }
        }

    }
}
