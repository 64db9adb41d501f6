// The config job: a saved configuration picked by its key "NUMBER:TYPE".
using System;
using System.Xml.Linq;
using Renlerio.MPC.Common.Integration.MSAx;
using Xunit;

namespace Tests
{
   public class ConfigTests : AxTest
   {
      /// <summary>
      /// The key is the document number and its entity type joined by a colon.
      /// </summary>
      [Theory]
      [InlineData("SO-0003:SalesOrder", "SHELF")]     // stored as plain XML
      [InlineData("QT-0003:SalesQuotation", "DOOR")]  // stored compressed and base64-encoded
      public void GetConfigurationXml_ReturnsTheStoredXml(string key, string item)
      {
         UseAx(MSAxVersion.AX7);
         // The config job needs a connection but no document, so the default connect parameters
         // carry no entity type or id.
         string xml = Connected().GetConfigurationXml(key);

         // Either storage form must come back as the same XML, whose lineitem/item id names the
         // configured item.
         Assert.Equal(item, (string)XElement.Parse(xml).Element("lineitem").Element("item").Attribute("id"));
      }

      [Fact]
      public void GetConfigurationXml_WithoutAConfiguration_ReturnsEmpty()
      {
         UseAx(MSAxVersion.AX7);
         // A document without a configuration gives an empty string here, whereas Load gives a
         // null ConfigurationXml for one.
         Assert.Equal("", Connected().GetConfigurationXml("QT-0002:SalesQuotation"));
      }

      [Fact]
      public void GetConfigurationXml_KeyWithoutType_Throws()
      {
         UseAx(MSAxVersion.AX7);
         // Assert.Throws matches the exact type, so a subclass of Exception would fail this test;
         // the message must name the bad key.
         var e = Assert.Throws<Exception>(() => Connected().GetConfigurationXml("SO-0003"));
         Assert.Contains("SO-0003", e.Message);
      }
   }
}
