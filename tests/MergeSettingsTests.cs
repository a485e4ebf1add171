/*
 * Checks that every merge setting survives a save to XML and a load back, and that a sparse
 * profile still loads.
 */
using System.Xml;
using CEActMerge.Settings;
using Xunit;

namespace CEActMerge.Tests
{
    public class MergeSettingsTests
    {
        [Fact]
        public void SaveThenLoad_KeepsEverySetting_AndOlderProfilesLoadWhenOptional()
        {
            var saved = new MergeSettings() { MergeType = MergeTypes.MergeEveryX, RestrictToParent = true, MergeCount = 5, AllowMergeCountMismatch = true, MergeMedia = true, DocumentTypeName = "Invoice" };
            var xml = new XmlDocument();
            xml.AppendChild(saved.SaveToXml(xml));

            // Loading with optional false means every setting must be present, which the freshly
            // saved element satisfies.
            var loaded = (MergeSettings)new MergeSettings().LoadFromXml(xml.DocumentElement, false);
            Assert.Equal(MergeTypes.MergeEveryX, loaded.MergeType);
            Assert.True(loaded.RestrictToParent);
            Assert.Equal(5, loaded.MergeCount);
            Assert.True(loaded.AllowMergeCountMismatch);
            Assert.True(loaded.MergeMedia);
            Assert.Equal("Invoice", loaded.DocumentTypeName);

            // Only two settings are present. Loading with optional set fills the rest with
            // defaults, so MergeMedia comes back false, while the numeric MergeType and the
            // capitalised True are read as written.
            xml.LoadXml("<MergeSettings><MergeType>6</MergeType><RestrictToParent>True</RestrictToParent></MergeSettings>");
            var older = (MergeSettings)new MergeSettings().LoadFromXml(xml.DocumentElement, true);
            Assert.Equal(MergeTypes.MergeSameType, older.MergeType);
            Assert.True(older.RestrictToParent);
            Assert.False(older.MergeMedia);
        }
    }
}
