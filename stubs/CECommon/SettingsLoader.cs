// Stand-in for the workflow host's common library (CECommon): reads settings from a profile's XML.
using System;
using System.Globalization;
using System.Xml;

namespace CECommon
{
    /// <summary>
    /// Reads the text of a named child element. A missing element gives the type's default when
    /// optional, and throws when not.
    /// </summary>
    public static class SettingsLoader
    {
        public static int LoadInteger(XmlNode node, string name, bool optional)
        {
            var text = LoadString(node, name, optional);
            return text == null ? 0 : int.Parse(text, CultureInfo.InvariantCulture);
        }

        public static bool LoadBoolean(XmlNode node, string name, bool optional)
        {
            var text = LoadString(node, name, optional);
            return text != null && bool.Parse(text);
        }

        public static string LoadString(XmlNode node, string name, bool optional)
        {
            var child = node[name];
            if (child != null)
                return child.InnerText;
            if (!optional)
                throw new Exception("Setting missing: " + name);
            return null;
        }
    }
}
