using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace Belrovik.Sybedor.Communication
{
    /// <summary>
    /// The settings file Communic.cfg: an XML document with the root element Settings.
    /// Paths of GetSetting and SetSetting are relative to Settings/, the other methods
    /// also take paths that start with Settings/.
    /// </summary>
    public class Configuration
    {
        #region Private variables

        /// <summary>
        /// Matched case-sensitively by FullPath; the trailing slash lets it be put before a
        /// relative path.
        /// </summary>
        private const string RootPath = "Settings/";

        private string ConfigurationFile;
        private XmlDocument ConfigurationXml;

        #endregion

        public Configuration(string configurationFile)
        {
            ConfigurationFile = configurationFile;
            Reload();
        }

        #region Load and save

        public void Reload()
        {
            // Loaded into a local document first, so a failed Reload leaves the settings loaded
            // before in place.
            XmlDocument configurationXml = new XmlDocument();
            try
            {
                configurationXml.Load(ConfigurationFile);
            }
            catch (IOException exc)
            {
                // Code 10 marks errors of the file itself, code 11 errors of a setting.
                throw SybedorException.Throw("Configuration file " + ConfigurationFile + " cannot be read.", exc, "10");
            }
            catch (XmlException exc)
            {
                throw SybedorException.Throw("Configuration file " + ConfigurationFile + " is not well formed.", exc, "10");
            }
            ConfigurationXml = configurationXml;
        }

        public void SaveConfiguration()
        {
            try
            {
                ConfigurationXml.Save(ConfigurationFile);
            }
            catch (Exception exc)
            {
                throw SybedorException.Throw("Configuration file " + ConfigurationFile + " cannot be saved.", exc, "10");
            }
        }

        /// <summary>
        /// Adds the sections of the default configuration (the Communic.cfg that this library
        /// was built with), and the attributes of those sections, that the loaded file lacks,
        /// so that a file of an older version gets the settings of the new one; the file is
        /// saved when something was added. The values that the file already holds stay as they are.
        /// </summary>
        public void MergeConfiguration()
        {
            XmlDocument defaultXml = new XmlDocument();
            // The name must match the namespace and file name of the embedded Communic.cfg.
            using (Stream defaultStream = typeof(Configuration).Assembly.GetManifestResourceStream("Belrovik.Sybedor.Communication.Communic.cfg"))
            {
                defaultXml.Load(defaultStream);
            }

            bool merged = false;
            // Only the elements directly under the root and their attributes are merged; elements
            // inside an existing section are not. A section is matched by name with its first
            // occurrence.
            foreach (XmlElement defaultSection in defaultXml.DocumentElement.SelectNodes("*"))
            {
                XmlElement section = (XmlElement)ConfigurationXml.DocumentElement.SelectSingleNode(defaultSection.Name);
                if (section == null)
                {
                    // A node of another document must be imported before it can be appended.
                    ConfigurationXml.DocumentElement.AppendChild(ConfigurationXml.ImportNode(defaultSection, true));
                    merged = true;
                    continue;
                }
                foreach (XmlAttribute defaultAttribute in defaultSection.Attributes)
                {
                    if (!section.HasAttribute(defaultAttribute.Name))
                    {
                        section.SetAttribute(defaultAttribute.Name, defaultAttribute.Value);
                        merged = true;
                    }
                }
            }

            // Saved only when something was added, so an up-to-date file is not rewritten.
            if (merged)
            {
                SaveConfiguration();
            }
        }

        #endregion

        #region Read settings

        public string GetSetting(string path)
        {
            return GetSetting(path, false);
        }

        /// <summary>
        /// Gets the value of a setting; a missing optional setting is an empty string.
        /// </summary>
        public string GetSetting(string path, bool optional)
        {
            XmlNode node = SelectNode(path);
            if (node == null)
            {
                if (optional)
                {
                    return "";
                }
                throw SybedorException.Throw("Setting " + path + " is not in the configuration file " + ConfigurationFile + ".", "11");
            }
            // An attribute gives its Value; an element's Value is null, so its InnerText, the text
            // of all it holds, is returned.
            return (node.Value ?? node.InnerText);
        }

        public int GetSettingInt(string path)
        {
            string value = GetSetting(path);
            int result;
            // A missing setting has already thrown in GetSetting.
            if (!int.TryParse(value, out result))
            {
                throw SybedorException.Throw("Setting " + path + " is not a number: '" + value + "'.", "11");
            }
            return result;
        }

        public bool GetBoolean(string path, bool optional)
        {
            string value = GetSetting(path, optional);
            // An empty value is false; anything but true or false, in any case, makes
            // Convert.ToBoolean throw a FormatException.
            return value.Length > 0 && Convert.ToBoolean(value);
        }

        public int GetCount(string path)
        {
            return ConfigurationXml.SelectNodes(FullPath(path)).Count;
        }

        #endregion

        #region Change settings

        /// <summary>
        /// Sets the value of a setting; an attribute that its element lacks is added.
        /// </summary>
        public void SetSetting(string path, string value)
        {
            XmlNode node = SelectNode(path);
            if (node == null)
            {
                // Only a missing attribute can be created, e.g. "Devices/@Port" adds Port to an
                // existing Devices element; a missing element always throws. Changes stay in
                // memory until SaveConfiguration.
                int attributeStart = path.LastIndexOf("/@");
                XmlElement element = (attributeStart > 0 ? SelectNode(path.Remove(attributeStart)) as XmlElement : null);
                if (element == null)
                {
                    throw SybedorException.Throw("Setting " + path + " cannot be set, its element is not in the configuration.", "11");
                }
                element.SetAttribute(path.Substring(attributeStart + 2), value);
                return;
            }
            if (node is XmlAttribute)
            {
                node.Value = value;
            }
            else
            {
                node.InnerText = value;
            }
        }

        /// <summary>
        /// Adds a copy of the element (with all it holds) after its siblings, under a new ID.
        /// </summary>
        public void CloneConfigNode(string path, string newID)
        {
            XmlElement element = SelectNode(path) as XmlElement;
            if (element == null)
            {
                throw SybedorException.Throw("Element " + path + " cannot be cloned, it is not in the configuration.", "11");
            }
            // The copy keeps every attribute, then its ID is overwritten; whether newID is already
            // taken is not checked.
            XmlElement clone = (XmlElement)element.CloneNode(true);
            clone.SetAttribute("ID", newID);
            // Appended as the last child of the parent, not directly after the original.
            element.ParentNode.AppendChild(clone);
        }

        public void RemoveConfigNode(string path)
        {
            // Copied to a list first, so removing nodes does not disturb the selection being
            // iterated; a path with no match removes nothing.
            foreach (XmlNode node in ConfigurationXml.SelectNodes(FullPath(path)).Cast<XmlNode>().ToList())
            {
                node.ParentNode.RemoveChild(node);
            }
        }

        #endregion

        #region Private methods

        private XmlNode SelectNode(string path)
        {
            try
            {
                return ConfigurationXml.SelectSingleNode(FullPath(path));
            }
            catch (XPathException exc)
            {
                throw SybedorException.Throw("Setting path " + path + " is not valid.", exc, "11");
            }
        }

        private static string FullPath(string path)
        {
            // E.g. "Devices/@ActiveDeviceID" becomes "Settings/Devices/@ActiveDeviceID"; a path
            // already starting with "Settings/" is kept.
            return (path.StartsWith(RootPath) ? path : RootPath + path);
        }

        #endregion
    }
}
