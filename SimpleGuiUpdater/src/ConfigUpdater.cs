/*
 * Merges a diff XML document into a .NET configuration file and saves the result over that file.
 * The diff's root element names the section it changes, appSettings or applicationSettings,
 * compared without case. ReadDiffFile turns the diff into a dictionary from key to Difkey, and
 * ProcessConfigFile applies each entry to the matching section; entries that matched no existing
 * setting are appended, except removals. The file is saved even when no section matched.
 */
using cybevo;
using StringLogger = cybevo.StringLogger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace SimpleGuiUpdater
{
    public static class ConfigUpdater
    {
        /// <summary>
        /// One diff entry: the change code from the element name ("AC" sets a value, "RE" removes
        /// the setting), the new value, serializeAs for new applicationSettings entries, and OK
        /// once it matched an existing setting. Being a struct, it is copied out of the dictionary,
        /// so a change to OK must be written back.
        /// </summary>
        private struct Difkey
        {
            public string codeOfChange;
            public string valueOfChange;
            public string serializeAs;
            public bool OK;
            public Difkey(string codeofChange, string valueofChange, string serializeas)
            {
                codeOfChange = codeofChange;
                valueOfChange = valueofChange;
                serializeAs = serializeas;
                OK = false;
            }
        }

        /// <summary>
        /// Both files are loaded first, so malformed XML throws before anything changes; the merged
        /// result overwrites ConfigFileName.
        /// </summary>
        public static void UpdateConfig(string ConfigFileName, string DifFileName)
        {
            XmlDocument readConf = new XmlDocument();
            readConf.Load(ConfigFileName);

            XmlDocument difConf = new XmlDocument();
            difConf.Load(DifFileName);

            ApplyDiff(readConf, difConf, ConfigFileName);
        }

        private static void ApplyDiff(XmlDocument readconf, XmlDocument difconf, string outFileName)
        {
            Dictionary<string, Difkey> changes = ReadDiffFile(difconf);
            ProcessConfigFile(readconf, changes, outFileName, difconf.DocumentElement.Name.ToLower());
        }

        /// <summary>
        /// An appSettings diff looks like &lt;appSettings&gt;&lt;AC&gt;&lt;add key="k"
        /// value="v"/&gt;&lt;/AC&gt;&lt;/appSettings&gt;, one key per code element, read from its
        /// first child. For applicationSettings each root child is a grouping element whose
        /// children are code elements wrapping &lt;setting name
        /// serializeAs&gt;&lt;value/&gt;&lt;/setting&gt;; keys of all groups share one dictionary.
        /// A repeated key makes Add throw and a missing attribute throws, leaving the config
        /// unsaved.
        /// </summary>
        private static Dictionary<string, Difkey> ReadDiffFile(XmlDocument difconf)
        {
            Dictionary<string, Difkey> changes = new Dictionary<string, Difkey>();
            string s_key = "";
            string s_value = "";
            string s_serializeas = "";
            foreach (XmlNode node in difconf.DocumentElement.ChildNodes)
            {
                if (node.FirstChild != null)
                {
                    if (difconf.DocumentElement.Name.ToLower() == "appsettings")
                    {
                        s_key = node.FirstChild.Attributes["key"].Value;
                        s_value = node.FirstChild.Attributes["value"].Value;
                        changes.Add(s_key, new Difkey(node.Name, s_value, s_serializeas));
                    }
                    if (difconf.DocumentElement.Name.ToLower() == "applicationsettings"
                            && node.HasChildNodes)
                    {
                        foreach (XmlNode change in node)
                        {
                            s_key = change.FirstChild.Attributes["name"].Value;
                            s_serializeas = change.FirstChild.Attributes["serializeAs"].Value;
                            foreach (XmlNode value in change.FirstChild.ChildNodes)
                            {
                                if (value.Name.ToLower() == "value")
                                {
                                    s_value = value.InnerText;
                                }
                            }
                            changes.Add(s_key, new Difkey(change.Name, s_value, s_serializeas));
                        }
                    }
                }
            }
            return changes;
        }

        private static void ProcessConfigFile(XmlDocument readconf, Dictionary<string, Difkey> changes, string outFileName, string section)
        {
            Difkey key;
            string s_key;

            foreach (XmlNode node in readconf.DocumentElement.ChildNodes)
            {
                // A diff changes only the section that it is named after.
                if (node.Name.ToLower() != section) continue;
                if (node.Name.ToLower() == "appsettings")
                {
                    if (node.HasChildNodes)
                    {
                        // A snapshot of the children is iterated because removing an "RE" option
                        // from the live child list would otherwise disturb the loop.
                        foreach (XmlNode option in node.ChildNodes.Cast<XmlNode>().ToList())
                        {
                            // Comments and whitespace are skipped; an element without a key
                            // attribute throws.
                            if (option.NodeType != XmlNodeType.Element) continue;
                            s_key = option.Attributes["key"].Value;
                            if (changes.TryGetValue(s_key, out key))
                            {
                                if (key.codeOfChange == "AC")
                                {
                                    option.Attributes["value"].Value = key.valueOfChange;
                                }

                                if (key.codeOfChange == "RE")
                                {
                                    option.ParentNode.RemoveChild(option);
                                }
                                // Any matched code, even one other than AC or RE, marks the entry
                                // done so it is not appended later; storing the copy back makes
                                // that stick.
                                key.OK = true;
                                changes[s_key] = key;
                            }
                        }
                    }
                    // Example: changes {a: AC 1, b: RE, c: AC 3} against <add key="a"/><add
                    // key="b"/> give a=1, b removed and a new <add key="c" value="3"/>; an RE for
                    // an absent key is dropped.
                    foreach (KeyValuePair<string, Difkey> entry in changes)
                    {
                        if (!entry.Value.OK)
                        {
                            if (entry.Value.codeOfChange != "RE")
                            {
                                XmlElement newOption = readconf.CreateElement("add");
                                newOption.SetAttribute("key", entry.Key);
                                newOption.SetAttribute("value", entry.Value.valueOfChange);
                                node.AppendChild(newOption);
                            }
                        }
                    }
                }
                if (node.Name.ToLower() == "applicationsettings")
                {
                    if (node.HasChildNodes)
                    {
                        // Only the first child of applicationSettings, the settings group element,
                        // is searched and receives new settings; further groups are not touched.
                        foreach (XmlNode setting in node.FirstChild.Cast<XmlNode>().ToList())
                        {
                            if (setting.NodeType != XmlNodeType.Element) continue;
                            s_key = setting.Attributes["name"].Value;
                            if (changes.TryGetValue(s_key, out key))
                            {
                                if (key.codeOfChange == "AC")
                                {
                                    foreach (XmlNode value in setting.ChildNodes)
                                    {
                                        if (value.Name.ToLower() == "value")
                                        {
                                            value.InnerText = key.valueOfChange;
                                        }
                                    }
                                }

                                if (key.codeOfChange == "RE")
                                {
                                    setting.ParentNode.RemoveChild(setting);
                                }
                                key.OK = true;
                                changes[s_key] = key;
                            }
                        }
                    }
                    foreach (KeyValuePair<string, Difkey> entry in changes)
                    {
                        if (!entry.Value.OK)
                        {
                            if (entry.Value.codeOfChange != "RE")
                            {
                                // New settings take the form <setting name
                                // serializeAs><value>text</value></setting>, with serializeAs
                                // copied from the diff.
                                XmlElement setting = readconf.CreateElement("setting");
                                XmlElement value = readconf.CreateElement("value");
                                setting.SetAttribute("name", entry.Key);
                                setting.SetAttribute("serializeAs", entry.Value.serializeAs);
                                value.InnerText = entry.Value.valueOfChange;
                                setting.AppendChild(value);
                                node.FirstChild.AppendChild(setting);
                            }
                        }
                    }
                }
            }

            try
            {
                readconf.Save(outFileName);
            }
            catch (Exception E)
            {
                StringLogger.Logger.Error("Config file save error: {0}", E.Message);
                // Save failures are logged and rethrown, so the caller sees them.
                throw;
            }
        }

    }

}
