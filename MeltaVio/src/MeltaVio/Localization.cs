/*
 * Keeps one process-wide XML document of key/value strings and looks up display text in it.
 * LoadLocalization has to succeed before Localize can return real values. Until then, or for any
 * key that has no entry, every lookup returns the same fallback sentence. Localize selects the
 * value attribute of the first Item element whose key attribute equals the requested key.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;

namespace MeltaVio
{
    public sealed class Localization
    {
        static readonly Localization instance = new Localization();
        /// <summary>
        /// An explicit static constructor, even an empty one, stops the compiler marking the type
        /// beforefieldinit. As a result, instance is created when the class is first used.
        /// </summary>
        static Localization() { }
        XmlDocument LocalizationXml = new XmlDocument();

        /// <summary>
        /// The private constructor leaves Instance as the only way to reach the object.
        /// </summary>
        Localization(){}

        public static Localization Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Loads file with localization keys
        /// </summary>
        /// <param name="file">Full path to localization file</param>
        public void LoadLocalization(String file)
        {
            // File and XML parse errors are wrapped in ApplicationException with the original kept
            // as the inner exception. Other exception types pass through unchanged.
            try
            {
                LocalizationXml.Load(file);
            }
            catch (IOException e)
            {
                throw new ApplicationException("Localization XML file not found.", e);
            }
            catch (XmlException e)
            {
                throw new ApplicationException("Localization XML is not well formed.", e);
            }
        }

        /// <summary>
        /// Gets value from localization file
        /// </summary>
        /// <param name="key">Key in localization file</param>
        /// <returns>Value from localization file</returns>
        public String Localize(String key)
        {
            // For the key "TabPage.Logo" the expression is
            // Localization/Item[@key="TabPage.Logo"]/@value.
            String xPath = "Localization/Item[@key=\"" + key + "\"]/@value";
            try
            {
                XmlNodeList nodes = LocalizationXml.SelectNodes(xPath);
                // When nothing matches, Item(0) is null and reading Value throws
                // NullReferenceException, which is caught below. A bad expression and a missing
                // key both give the same fallback. When a key appears more than once, the first in
                // document order wins.
                return nodes.Item(0).Value;
            }
            catch (XPathException)
            {
                return "Localization value not specified.";
            }
            catch (NullReferenceException)
            {
                return "Localization value not specified.";
            }
        }
    }
}
