/*
 * Integration tests for saving a configuration into AX and reading back what was written. SaveAx
 * connects to one entity, fills the user state with the configuration XML and a save context, then
 * calls SaveAxConfiguration with per-version flags. Tests then inspect sales order lines, BOMs,
 * routes and headers through Ax.Rows, or reload the XML through the integrator. Each test selects
 * a version and settings with UseAx or UseAxForAdmin before saving.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MPC.Common.StateManagement;
using Renlerio.MSAx.Core;
using Renlerio.MSAx.Core.Config;
using Renlerio.MSAx.Web.Integrator;
using Xunit;

namespace Tests
{
   public class SaveTests : AxTest
   {
      /// <summary>
      /// AX2009 updates existing records and validates BOMs and routes, AX2012 updates existing
      /// records and creates XML if needed, and AX7 or any other version completes the AX record
      /// and creates BOM routes.
      /// </summary>
      private static SaveProcessFlags Flags(MSAxVersion version) =>
         version == MSAxVersion.AX2009 ? SaveProcessFlags.UpdateExisting | SaveProcessFlags.ValidateBomAndRoutes
         : version == MSAxVersion.AX2012 ? SaveProcessFlags.UpdateExisting | SaveProcessFlags.CreateXmlIfNeeded
         : SaveProcessFlags.CompleteAxRecord | SaveProcessFlags.CreateBOMRoutes;

      /// <summary>Saves the configuration in progress through the host's user state, as the host does.</summary>
      private System.Collections.Generic.List<Renlerio.MPC.Common.Integration.MSAx.Service.DataContracts.ExpAxProcessedRecordResult> SaveAx(MSAxVersion version, string file,
         SaveType saveType = SaveType.Standard, SaveProcessFlags? flags = null, WebIntegratorExecutionContext context = null,
         MSAxConfigurableType type = MSAxConfigurableType.SalesOrder, string id = "SO-0001")
      {
         // The optional context carries an integrator extension, which the abort test uses to
         // cancel the save.
         MSAxIntegrator integrator = Connected(type, id, context);
         // SaveAxConfiguration reads the configuration and save context from this state, so both
         // must be set before the call.
         UserState state = UserState.Get(true);
         state.CompatEngineGraph.XmlConfiguration = ConfigXml(file);
         state.SaveContext = new SaveContext { LineItemId = 0, SaveType = saveType };
         // Explicit flags replace the version default entirely rather than being combined with it.
         return integrator.SaveAxConfiguration(flags ?? Flags(version)).ToList();
      }

      /// <summary>
      /// Always reads SO-0001's lines, whatever id was passed to SaveAx.
      /// </summary>
      private JObject[] Lines() => Ax.Rows("SalesOrderLines?$filter=SalesOrderNumber eq 'SO-0001'").ToArray();

      private static string Numbering(JObject[] lines, MSAxVersion version)
      {
         // AX7 orders lines by Exp_orderindex, while the older versions use LineNum.
         string field = version == MSAxVersion.AX7 ? "Exp_orderindex" : "LineNum";
         // The 0.## format drops trailing zeros, so 2.00 prints as "FRAME=2" and 4.01 stays
         // "HINGE=4.01".
         return string.Join(" ", lines.OrderBy(l => (decimal)l[field]).Select(l => $"{l["ItemId"]}={(decimal)l[field]:0.##}"));
      }

      [Theory]
      [InlineData(MSAxVersion.AX2009)]
      [InlineData(MSAxVersion.AX2012)]
      [InlineData(MSAxVersion.AX7)]
      public void SaveAx_WritesLinesAndXml_ThenReplacesOnlyThisConfigurationsLines(MSAxVersion version)
      {
         UseAxForAdmin(version);
         Assert.NotEmpty(SaveAx(version, "cabinet.config.xml"));

         JObject[] lines = Lines();
         Assert.Equal("MANUAL=1 FRAME=2 DOOR=3 HINGE=4 PANEL=5", Numbering(lines, version));
         JObject frame = lines.Single(l => (string)l["ItemId"] == "FRAME");
         Assert.Equal(1, (int)frame["Exp_linenumber"]);
         Assert.Equal("BOM-SO-0001-1-R1", (string)frame["BOMId"]);
         Assert.Equal("2.1", (string)lines.Single(l => (string)l["ItemId"] == "HINGE")["Exp_nestedlinenumber"]);
         // If Load returns anything other than FullXmlLoadResult, null reaches Contains and the
         // assertion fails.
         Assert.Contains("REQ-42", NewIntegrator().Load(new LoadParameters { ConnectParameters = Connection(MSAxConfigurableType.SalesOrder, "SO-0001") }) is FullXmlLoadResult r ? r.ConfigurationXml : null);

         // The setup runs again before the second save, whose file drops HINGE and sets FRAME's
         // quantity to 3.
         UseAxForAdmin(version);
         SaveAx(version, "cabinet-changed.config.xml");

         lines = Lines();
         Assert.Equal(new[] { "DOOR", "FRAME", "MANUAL", "PANEL" }, lines.Select(l => (string)l["ItemId"]).OrderBy(i => i));
         JObject changed = lines.Single(l => (string)l["ItemId"] == "FRAME");
         Assert.Equal(3m, (decimal)changed["SalesQty"]);
         // An unchanged InventTransId shows the FRAME line was updated in place rather than
         // deleted and recreated.
         Assert.Equal((string)frame["InventTransId"], (string)changed["InventTransId"]);
      }

      [Theory]
      [InlineData(AxLineNumberBehavior.PreserveLineNumbers, "MANUAL=1 PANEL=2 FRAME=3 DOOR=4 HINGE=5")]
      [InlineData(AxLineNumberBehavior.PreserveNestedLineNumbers, "MANUAL=1 PANEL=2 FRAME=3 DOOR=4 HINGE=4.01")]
      public void SaveAx_NumbersLinesByTheChosenBehavior(AxLineNumberBehavior behavior, string expected)
      {
         UseAx(MSAxVersion.AX2012, lines: behavior);
         SaveAx(MSAxVersion.AX2012, "cabinet.config.xml");

         Assert.Equal(expected, Numbering(Lines(), MSAxVersion.AX2012));
      }

      [Fact]
      public void SaveAx_UnknownItem_FailsNamingItAndWritesNoLines()
      {
         UseAxForAdmin(MSAxVersion.AX2012);

         var e = Assert.Throws<MSAxIntegratorException>(() => SaveAx(MSAxVersion.AX2012, "unknown-item.config.xml"));

         Assert.Contains("GADGET", e.Message);
         // Two lines is the count SO-0001 shows when a save writes no lines, as in the later tests
         // too.
         Assert.Equal(2, Lines().Length);
      }

      [Theory]
      [InlineData("draft.config.xml", SaveType.Standard)]
      [InlineData("cabinet.config.xml", SaveType.SaveConfigurationOnly)]
      public void SaveAx_DraftOrConfigurationOnly_StoresTheXmlOnly(string file, SaveType saveType)
      {
         UseAx(MSAxVersion.AX7);
         SaveAx(MSAxVersion.AX7, file, saveType);

         Assert.Equal(2, Lines().Length);
         // The reloaded XML must equal the file text exactly, for both a draft saved normally and
         // a configuration-only save.
         Assert.Equal(ConfigXml(file), Connected(MSAxConfigurableType.SalesOrder, "SO-0001").LoadConfiguration());
      }

      [Fact]
      public void SaveAx_Ax2012WithoutUpdateExisting_StoresXmlAndBomsButNoLines()
      {
         UseAx(MSAxVersion.AX2012);
         JObject[] before = Lines();

         // Without UpdateExisting, the AX2012 save stores the XML, BOM and route but leaves lines
         // alone.
         var records = SaveAx(MSAxVersion.AX2012, "cabinet.config.xml", flags: SaveProcessFlags.CreateXmlIfNeeded | SaveProcessFlags.CheckOrderBomsOrRoutes);

         Assert.Equal("SO-0001", records.Single().EntityId);
         // Comparing every line's serialized JSON before and after catches any field change, not
         // just added or removed lines.
         Assert.Equal(before.Select(l => l.ToString()), Lines().Select(l => l.ToString()));
         Assert.Single(Ax.Rows("Boms?$filter=BOMId eq 'BOM-SO-0001-1-R1'"));
         Assert.Single(Ax.Rows("Routes?$filter=RouteId eq 'RTE-SO-0001-1-R1'"));
         Assert.Equal(ConfigXml("cabinet.config.xml"), Connected(MSAxConfigurableType.SalesOrder, "SO-0001").LoadConfiguration());
      }

      [Theory]
      [InlineData(MSAxVersion.AX2009)]
      [InlineData(MSAxVersion.AX2012)]
      public void SaveAx_QuotationFieldMappedUnderGeneralAndQuoteUsage_IsSetOnTheHeader(MSAxVersion version)
      {
         UseAxForAdmin(version);

         SaveAx(version, "cabinet.config.xml", type: MSAxConfigurableType.SalesQuotation, id: "QT-0002");

         // The REQ-42 value from the configuration must land in the quotation header's
         // CustomerRequisitionNumber.
         Assert.Equal("REQ-42", (string)Ax.Rows("ExpSalesQuotationHeaders?$filter=SalesQuotationNumber eq 'QT-0002'").Single()["CustomerRequisitionNumber"]);
      }

      [Fact]
      public void SaveAx_AbortedByExtension_WritesNoLines()
      {
         UseAx(MSAxVersion.AX7);

         Assert.Throws<InvalidOperationException>(() =>
            SaveAx(MSAxVersion.AX7, "cabinet.config.xml", context: new WebIntegratorExecutionContext { Extension = new AbortingExtension() }));

         Assert.Equal(2, Lines().Length);
      }

      private class AbortingExtension : AxWebIntegratorExtensionBase
      {
         /// <summary>
         /// Setting abort through the ref parameter cancels the save before lines are written, and
         /// the test expects InvalidOperationException.
         /// </summary>
         public override void BeforeSaveToAx(AxContext context, string configXml, ref bool abort) => abort = true;
      }
   }
}
