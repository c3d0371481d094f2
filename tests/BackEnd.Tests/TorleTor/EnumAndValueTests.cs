/*
 * Covers the enum extensions that read Description and Double attributes, and the
 * EnumValuesExtension markup helper. It also covers tolerant double comparison and rounding, MD5
 * hashing, local IP lookup, and the XML attribute and config-file helpers. Color mixes a member
 * with both attributes and a member with none, while Figure has a description on every member.
 * Together they let each helper be checked against missing attributes and an undefined value such
 * as (Color)7.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using TorleTor.CommonUtil;
using TorleTor.EumnExtension;
using TorleTor.Internet;
using TorleTor.XMLTool;
using Xunit;

namespace BackEnd.Tests.TorleTorTests
{
    public enum Color
    {
        [Description("红色")]
        [Double(1.5)]
        Red,
        Green
    }

    public enum Figure
    {
        [Description("圆")]
        Circle,
        [Description("方")]
        Square
    }

    public class EnumAndValueTests
    {
        [Fact]
        public void EnumDescriptionsAndValues()
        {
            // The Enum overload falls back to the member name when there is no Description, but an
            // undefined value such as 7 throws NullReferenceException.
            Assert.Equal("红色", ((Enum)Color.Red).GetDescription());
            Assert.Equal("Green", ((Enum)Color.Green).GetDescription());
            Assert.Throws<NullReferenceException>(() => ((Enum)(Color)7).GetDescription());
            // Without the cast to Enum the call binds to another overload, which returns the same
            // description.
            Assert.Equal("红色", Color.Red.GetDescription());
            // The failure goes to the (stand-in) message box and gives "".
            Assert.Equal("", ((Color)7).GetDescription());
            // Lookup by description also accepts the plain member name for a member without one,
            // and unknown text throws ArgumentException.
            Assert.Equal(Color.Red, "红色".GetValueByDescription<Color>());
            Assert.Equal(Color.Green, "Green".GetValueByDescription<Color>());
            Assert.Throws<ArgumentException>(() => "蓝色".GetValueByDescription<Color>());
            Assert.Equal("红色", Color.Red.GetDescriptionByName());
            Assert.Equal("Green", Color.Green.GetDescriptionByName());
            // GetEnumDescription differs from GetDescription: a member without the attribute gives
            // an empty string rather than its name.
            Assert.Equal("红色", EnumDescriptionExtension.GetEnumDescription(Color.Red));
            Assert.Equal("", EnumDescriptionExtension.GetEnumDescription(Color.Green));
            Assert.Equal(1.5, EnumDoubleExtension.GetEnumDoubleValue(Color.Red));
            // A member with no Double attribute yields DoubleAttribute.DefaultValue.
            Assert.Equal(DoubleAttribute.DefaultValue, EnumDoubleExtension.GetEnumDoubleValue(Color.Green));
        }

        [Fact]
        public void EnumValuesExtensionNeedsADescriptionOnEveryMember()
        {
            // With a description on every member, ProvideValue returns a dictionary from member to
            // description, whose values come out in declaration order here. Color's Green has no
            // description and makes it throw. The parameterless constructor sets no type and
            // throws ArgumentException.
            var values = (Dictionary<Enum, string>)new EnumValuesExtension(typeof(Figure)).ProvideValue(null);
            Assert.Equal(new[] { "圆", "方" }, values.Values);
            Assert.Throws<NullReferenceException>(() => new EnumValuesExtension(typeof(Color)).ProvideValue(null));
            Assert.Throws<ArgumentException>(() => new EnumValuesExtension().ProvideValue(null));
        }

        [Fact]
        public void DoubleExtensionTolerancesAndRounding()
        {
            // The zero tolerance is at least 1E-06 and below 2E-06, so 1.0000005 compares equal to
            // 1.0.
            Assert.True(1E-06.IsAlmostZero());
            Assert.False(2E-06.IsAlmostZero());
            Assert.Equal(0, 1.0000005.Compare(1.0));
            Assert.Equal(-1, 1.0.Compare(2.0));
            // GetSign takes its own tolerance: -0.05 lies within 0.1 of zero and so gives 0.
            Assert.Equal(1, 0.5.GetSign(0.1));
            Assert.Equal(0, (-0.05).GetSign(0.1));
            // Round sends halves away from zero: 2.5 gives 3, -2.5 gives -3 and -1000.5 gives
            // -1001. Math.Round's default would give 2 for 2.5.
            Assert.Equal(new[] { 3, -3, -3, -1001 }, new[] { 2.5.Round(), (-2.5).Round(), (-2.7).Round(), (-1000.5).Round() });
        }

        [Fact]
        public void Md5AndLocalIp()
        {
            // The expected value is the well-known MD5 of abc in lowercase hex.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", HWMD5.HashString("abc"));
            // Threads hashing at the same time each get the right digest.
            string text = new string('a', 4000), digest = HWMD5.HashString(text);
            // Each of the 5000 results, spread over PLINQ workers, must equal the digest from the
            // single call above.
            Assert.All(Enumerable.Range(0, 5000).AsParallel().Select(i => HWMD5.HashString(text)), h => Assert.Equal(digest, h));
            // Only the form is checked: getLocalIP must return text that parses as an IP address.
            Assert.True(IPAddress.TryParse(NetUtil.getLocalIP(), out _));
        }

        [Fact]
        public void XmlAttributesAndConfigNodes()
        {
            var doc = new XmlDocument();
            XmlElement node = doc.CreateElement("n");
            // Adding a name that already exists replaces its value, so s ends as w. The int,
            // double and bool values are written as attribute text.
            XMLUtility.AddXmlAttribute(doc, "s", "v", node);
            XMLUtility.AddXmlAttribute(doc, "i", 42, node);
            XMLUtility.AddXmlAttribute(doc, "d", 2.5, node);
            XMLUtility.AddXmlAttribute(doc, "b", true, node);
            XMLUtility.AddXmlAttribute(doc, "s", "w", node);
            Assert.Equal("w", XMLUtility.GetAttributeValue(node, "s", ""));
            // GetAttributeValue returns the default when the attribute is missing or when its text
            // does not parse to the default's type. That is why s read as int gives 7 and read as
            // bool gives false.
            Assert.Equal("none", XMLUtility.GetAttributeValue(node, "x", "none"));
            Assert.Equal(42, XMLUtility.GetAttributeValue(node, "i", 0));
            Assert.Equal(7, XMLUtility.GetAttributeValue(node, "s", 7));
            Assert.Equal(2.5, XMLUtility.GetAttributeValue(node, "d", 0.0));
            Assert.True(XMLUtility.GetAttributeValue(node, "b", false));
            Assert.False(XMLUtility.GetAttributeValue(node, "s", true));
            Assert.True(XMLUtility.GetAttributeValue(node, "x", true));

            using (var dir = new TempDir())
            {
                // Version sits under a child of the root, so the file overloads find an element
                // below the top level and treat its inner text as the value.
                string file = dir.File("config.xml", "<config><a><Version>1.0</Version></a></config>");
                Assert.True(XMLUtility.SetAttributeValue(file, "Version", "2.0"));
                Assert.Equal("2.0", XMLUtility.GetAttributeValue(file, "Version"));
                // SetAttributeValue returns false when no such element exists. Reading from
                // malformed XML or from a missing file gives an empty string.
                Assert.False(XMLUtility.SetAttributeValue(file, "Missing", "x"));
                Assert.Equal("", XMLUtility.GetAttributeValue(dir.File("bad.xml", "<config>"), "Version"));
                Assert.Equal("", XMLUtility.GetAttributeValue(Path.Combine(dir.Path, "none.xml"), "Version"));
            }
        }
    }
}
