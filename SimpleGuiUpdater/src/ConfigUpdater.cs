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
            Dictionary<string, Difkey> rozdielconf = ReadDiffFile(difconf);
            ProcessConfigFile(readconf, rozdielconf, outFileName, difconf.DocumentElement.Name.ToLower());
        }

        private static Dictionary<string, Difkey> ReadDiffFile(XmlDocument difconf)
        {
            Dictionary<string, Difkey> rozdielconf = new Dictionary<string, Difkey>();
            string s_clenotvory = "";
            string s_hodnota = "";
            string s_serializeas = "";
            foreach (XmlNode node in difconf.DocumentElement.ChildNodes)
            {
                if (node.FirstChild != null)
                {
                    if (difconf.DocumentElement.Name.ToLower() == "appsettings")
                    {
                        s_clenotvory = node.FirstChild.Attributes["key"].Value;
                        s_hodnota = node.FirstChild.Attributes["value"].Value;
                        rozdielconf.Add(s_clenotvory, new Difkey(node.Name, s_hodnota, s_serializeas));
                    }
                    if (difconf.DocumentElement.Name.ToLower() == "applicationsettings"
                            && node.HasChildNodes)
                    {
                        foreach (XmlNode uroven3 in node)
                        {
                            s_clenotvory = uroven3.FirstChild.Attributes["name"].Value;
                            s_serializeas = uroven3.FirstChild.Attributes["serializeAs"].Value;
                            foreach (XmlNode uroven4 in uroven3.FirstChild.ChildNodes)
                            {
                                if (uroven4.Name.ToLower() == "value")
                                {
                                    s_hodnota = uroven4.InnerText;
                                }
                            }
                            rozdielconf.Add(s_clenotvory, new Difkey(uroven3.Name, s_hodnota, s_serializeas));
                        }
                    }
                }
            }
            return rozdielconf;
        }

        private static void ProcessConfigFile(XmlDocument readconf, Dictionary<string, Difkey> rozdielconf, string outFileName, string section)
        {
            Difkey key;
            string s_clenotvory;

            foreach (XmlNode node in readconf.DocumentElement.ChildNodes)
            {
                // A diff changes only the section that it is named after.
                if (node.Name.ToLower() != section) continue;
                if (node.Name.ToLower() == "appsettings")
                {
                    if (node.HasChildNodes)
                    {
                        foreach (XmlNode uroven2 in node.ChildNodes.Cast<XmlNode>().ToList())
                        {
                            if (uroven2.NodeType != XmlNodeType.Element) continue;
                            s_clenotvory = uroven2.Attributes["key"].Value;
                            if (rozdielconf.TryGetValue(s_clenotvory, out key))
                            {
                                if (key.codeOfChange == "AC")
                                {
                                    uroven2.Attributes["value"].Value = key.valueOfChange;
                                }

                                if (key.codeOfChange == "RE")
                                {
                                    uroven2.ParentNode.RemoveChild(uroven2);
                                }
                                key.OK = true;
                                rozdielconf[s_clenotvory] = key;
                            }
                        }
                    }
                    foreach (KeyValuePair<string, Difkey> entry in rozdielconf)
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
                        foreach (XmlNode uroven2 in node.FirstChild.Cast<XmlNode>().ToList())
                        {
                            if (uroven2.NodeType != XmlNodeType.Element) continue;
                            s_clenotvory = uroven2.Attributes["name"].Value;
                            if (rozdielconf.TryGetValue(s_clenotvory, out key))
                            {
                                if (key.codeOfChange == "AC")
                                {
                                    foreach (XmlNode uroven3 in uroven2.ChildNodes)
                                    {
                                        if (uroven3.Name.ToLower() == "value")
                                        {
                                            uroven3.InnerText = key.valueOfChange;
                                        }
                                    }
                                }

                                if (key.codeOfChange == "RE")
                                {
                                    uroven2.ParentNode.RemoveChild(uroven2);
                                }
                                key.OK = true;
                                rozdielconf[s_clenotvory] = key;
                            }
                        }
                    }
                    foreach (KeyValuePair<string, Difkey> entry in rozdielconf)
                    {
                        if (!entry.Value.OK)
                        {
                            if (entry.Value.codeOfChange != "RE")
                            {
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
                throw;
            }
        }

    }

}
