// Stand-in for the workflow host's common library (CECommon): the base of every settings profile.
using System;
using System.Xml;
using CECommon.Interfaces;

namespace CECommon.Settings
{
    /// <summary>
    /// The base of an activity's settings profile. The base itself holds no settings, so it adds
    /// nothing to the XML and reads nothing from it.
    /// </summary>
    [Serializable]
    public abstract class SettingsProfile : ISettingsObject
    {
        public abstract XmlElement SaveToXml(XmlDocument xml);
        public abstract ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);

        protected XmlElement SaveBaseToXml(XmlDocument xml, XmlElement element)
        {
            return element;
        }

        protected void LoadBaseToXml(XmlNode node)
        {
        }
    }
}
