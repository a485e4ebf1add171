/*
 * Holds the options of a merge activity and writes them to, and reads them from, an XML settings
 * node. SaveToXml creates an element named after the full type name, lets the base class add its
 * fields and appends one child element per option. LoadFromXml reads the same children through
 * SettingsLoader, and the merge type is stored as its integer value.
 */
using CECommon.Settings;
using System;
using System.ComponentModel;
using System.Xml;
using CECommon.Interfaces;

namespace CEActMerge.Settings
{
    /// <summary>
    /// Settings read by Merger.Execute. MergeCount matters only to MergeEveryX, and
    /// DocumentTypeName only to MergeToSpecific and MergeTypeToPrevious. RestrictToParent is read
    /// by MergeToFirst and MergeSameType.
    /// </summary>
    [Serializable]
    public class MergeSettings: SettingsProfile
    {
        public MergeSettings()
        {
            // Gives MergeEveryX groups of 2 unless a loaded value replaces it.
            MergeCount = 2;
        }

        public MergeTypes MergeType { get; set; }
        public bool RestrictToParent { get; set; } 
        public int MergeCount { get; set; }
        public bool AllowMergeCountMismatch { get; set; }
        public bool MergeMedia { get; set; }
        public string DocumentTypeName {get; set;}

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xn = xml.CreateElement(this.GetType().FullName);
            xn = base.SaveBaseToXml(xml, xn);

            var xnChild = xml.CreateElement("MergeType");
            // Stored as the enum's integer value, so the numbers assigned in MergeTypes must stay
            // fixed for saved profiles to load as the same type.
            xnChild.InnerText = ((int)MergeType).ToString();
            xn.AppendChild(xnChild);

            xnChild = xml.CreateElement("MergeCount");
            xnChild.InnerText = MergeCount.ToString();
            xn.AppendChild(xnChild);

            xnChild = xml.CreateElement("MergeMedia");
            // bool.ToString writes "True" or "False", as it does for the other flags below.
            xnChild.InnerText = MergeMedia.ToString();
            xn.AppendChild(xnChild);

            xnChild = xml.CreateElement("RestrictToParent");
            xnChild.InnerText = RestrictToParent.ToString();
            xn.AppendChild(xnChild);

            xnChild = xml.CreateElement("AllowMergeCountMismatch");
            xnChild.InnerText = AllowMergeCountMismatch.ToString();
            xn.AppendChild(xnChild);

            xnChild = xml.CreateElement("DocumentTypeName");
            xnChild.InnerText = this.DocumentTypeName;
            xn.AppendChild(xnChild);

            return xn;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadBaseToXml(xnMain);

            // Each option is read from the child element of the same name that SaveToXml writes,
            // and optional is passed to every read.
            MergeType = (MergeTypes)CECommon.SettingsLoader.LoadInteger(xnMain, "MergeType", optional);
            this.DocumentTypeName = CECommon.SettingsLoader.LoadString(xnMain, "DocumentTypeName", optional);
            MergeCount = CECommon.SettingsLoader.LoadInteger(xnMain, "MergeCount", optional);
            MergeType = (MergeTypes)CECommon.SettingsLoader.LoadInteger(xnMain, "MergeType", optional);
            MergeMedia = CECommon.SettingsLoader.LoadBoolean(xnMain, "MergeMedia",optional);
            RestrictToParent = CECommon.SettingsLoader.LoadBoolean(xnMain, "RestrictToParent", optional);
            AllowMergeCountMismatch = CECommon.SettingsLoader.LoadBoolean(xnMain, "AllowMergeCountMismatch", optional);

            // Returns this instance, now filled, as the loaded settings object.
            return this;
        }
    }

    /// <summary>
    /// Enum MergeTypes
    /// </summary>
    public enum MergeTypes
    {
        /// <summary>
        /// The merge of document media
        /// </summary>
        [Description("Merge document media")]
        MergeMedia = 0,

        /// <summary>
        /// The merge to first
        /// </summary>
        [Description("Merge all documents with the first")]
        MergeToFirst = 3,
        /// <summary>
        /// The merge all to document of specific type
        /// </summary>
        [Description("Merge all documents with specified type")]
        MergeToSpecific = 4,
        /// <summary>
        /// The merge type to previous
        /// </summary>
        [Description("Merge specified type to previous")]
        MergeTypeToPrevious = 5,

        /// <summary>
        /// The merge same type
        /// </summary>
        [Description("Merge all of same type")]
        MergeSameType = 6,

        /// <summary>
        /// The merge of every x documents
        /// </summary>
        [Description("Merge every x documents")]
        MergeEveryX = 7,
    }
}
