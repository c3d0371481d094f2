/*
 * XML helpers. Typed readers return an attribute's value or a given default on any failure. Typed
 * writers add an attribute holding a value's string form. Two file-level methods load a file, find
 * the first element with a given name anywhere in it, and read or replace its inner text.
 */
using System;
using System.IO;
using System.Xml;

namespace TorleTor.XMLTool
{
    public class XMLUtility
    {
        /*
         * exists:Return string
         * */
        public static string GetAttributeValue(XmlElement nodeElement, string attName, string defaultValue = "")
        {
            try
            {
                // A missing attribute makes Attributes[attName] null, and the resulting exception
                // returns defaultValue, as does a null element.
                return nodeElement.Attributes[attName].Value;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /*
         * exists:Return double
         * */
        public static double GetAttributeValue(XmlElement nodeElement, string attName, double defaultValue = 0.0)
        {
            try
            {
                // double.Parse follows the current culture, so "1.5" may fail where the decimal
                // separator is a comma. Any parse failure returns defaultValue, e.g. "abc" gives
                // 0.0.
                return double.Parse(nodeElement.Attributes[attName].Value);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /*
         * exists:Return int
         * */
        public static int GetAttributeValue(XmlElement nodeElement, string attName, int defaultValue = 0)
        {
            try
            {
                // int.Parse rejects text such as "3.0" or "abc", and those fall back to
                // defaultValue.
                return int.Parse(nodeElement.Attributes[attName].Value);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /*
         * exists:Return bool
         * */
        public static bool GetAttributeValue(XmlElement nodeElement, string attName, bool defaultValue = false)
        {
            try
            {
                // The comparison ignores case, so "True" or "TRUE" gives true. Any other present
                // value, such as "1" or "yes", gives false, not defaultValue; the default applies
                // only when reading throws.
                return nodeElement.Attributes[attName].Value.ToUpper().Equals("TRUE");
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static void AddXmlAttribute(XmlDocument xmlDoc, string strKey, string strValue, XmlElement xmlNode)
        {
            XmlAttribute att = xmlDoc.CreateAttribute(strKey);
            // Append replaces an existing attribute of the same name on xmlNode rather than adding
            // a second one.
            att.Value = strValue;
            xmlNode.Attributes.Append(att);
        }

        public static void AddXmlAttribute(XmlDocument xmlDoc, string strKey, double dValue, XmlElement xmlNode)
        {
            XmlAttribute att = xmlDoc.CreateAttribute(strKey);
            // ToString uses the current culture, matching double.Parse in the reader when both run
            // under the same culture.
            att.Value = dValue.ToString();
            xmlNode.Attributes.Append(att);
        }

        public static void AddXmlAttribute(XmlDocument xmlDoc, string strKey, bool bValue, XmlElement xmlNode)
        {
            XmlAttribute att = xmlDoc.CreateAttribute(strKey);
            // Lowercase text still reads back as true, because the bool reader upper-cases before
            // comparing.
            att.Value = bValue ? "true" : "false";
            xmlNode.Attributes.Append(att);
        }

        public static void AddXmlAttribute(XmlDocument xmlDoc, string strKey, int nValue, XmlElement xmlNode)
        {
            XmlAttribute att = xmlDoc.CreateAttribute(strKey);
            att.Value = nValue.ToString();
            xmlNode.Attributes.Append(att);
        }

        /// <summary>
        /// 解析config.xml中的某项节点数据
        /// </summary>
        /// <param name="fileFullName">路径</param>
        /// <param name="attrName">节点</param>
        /// <returns></returns>
        public static string GetAttributeValue(string fileFullName, string attrName)
        {
            // A missing file, or one that fails to load, gives "" and looks the same as an element
            // that was not found.
            if (!File.Exists(fileFullName))
                return "";

            XmlDocument doc = new XmlDocument();
            // With no resolver set, Load does not fetch external resources the file refers to.
            doc.XmlResolver = null;
            try
            {
                doc.Load(fileFullName);
            }
            catch (System.Exception)
            {
                return "";
            }

            // "//" plus the name selects the first element with that name at any depth; it matches
            // elements, not attributes. A name that is not a valid XPath step throws, and that
            // exception is not caught here.
            XmlNode node = doc.SelectSingleNode("//" + attrName);
            if (node != null)
                return node.InnerText;
            return "";
        }

        /// <summary>
        /// 修改config.xml中的某项节点数据
        /// </summary>
        /// <param name="fileFullName">路径</param>
        /// <param name="attrName">节点</param>
        /// <param name="value">需要修改的值</param>
        /// <returns></returns>
        public static bool SetAttributeValue(string fileFullName, string attrName, string value)
        {
            if (!File.Exists(fileFullName))
                return false;

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(fileFullName);
            }
            catch (System.Exception)
            {
                return false;
            }

            // Uses the same "//" lookup as the reader, so only the first element with that name is
            // changed.
            XmlNode node = doc.SelectSingleNode("//" + attrName);
            if (node != null)
            {
                // Setting InnerText replaces all of the element's children with a single text
                // node. The whole file is then rewritten, and true is returned only on this path.
                node.InnerText = value;
                doc.Save(fileFullName);
                return true;
            }
            return false;
        }
    }
}
