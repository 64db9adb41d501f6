using System.Linq;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MSAx.Core;
using Renlerio.MSAx.Web.Integrator;
using Xunit;

namespace Tests
{
   public class BomTests : AxTest
   {
      [Fact]
      public void CreateBomRoutes_CreatesTheAssemblysBomAndRoute_AndSetsThemOnItsLine()
      {
         // No HcmWorkerId is set here, so the approver id checked below comes from AX for the AX7
         // admin user, not from the settings.
         UseAx(MSAxVersion.AX7);
         MSAxIntegrator integrator = Connected(MSAxConfigurableType.SalesOrder, "SO-0004");
         // Gives the user state the cabinet example as its configuration, which the save below
         // then stores on SO-0004.
         Renlerio.MPC.Common.StateManagement.UserState.Get(true).CompatEngineGraph.XmlConfiguration = ConfigXml("cabinet.config.xml");
         integrator.SaveAxConfiguration(SaveProcessFlags.CompleteAxRecord);
         // Saving alone must create no BOM, so any BOM found later comes from CreateBomRoutes.
         Assert.Empty(Ax.Rows("Boms"));

         var assembly = integrator.GetAssemblyItems().Single();
         Assert.Equal(("FRAME", "R1", "1"), (assembly.ItemId, assembly.Rid, assembly.ConfigLineNo));

         CreateBomsResponse result = integrator.CreateBomRoutes(new[] { assembly }).Single();

         Assert.Equal(CreateBomsResult.Success, result.Result);
         var bom = Ax.Rows("Boms").Single();
         Assert.Equal("000123", (string)bom["ApprovedBy"]);
         // Quantities are read as decimal and printed with no decimals, so a stored 8.0 becomes
         // "BOLT=8"; the comparison is order-sensitive, BOLT before PANEL.
         Assert.Equal(new[] { "BOLT=8", "PANEL=2" }, Ax.Rows($"BomLines?$filter=BOMId eq '{bom["BOMId"]}'").Select(l => $"{l["ItemId"]}={(decimal)l["Qty"]:0}"));
         var route = Ax.Rows("Routes").Single();
         var line = Ax.Rows("SalesOrderLines?$filter=SalesOrderNumber eq 'SO-0004' and ItemId eq 'FRAME'").Single();
         // The order line's BOMId and RouteId must equal the ids of the only BOM and route in AX.
         Assert.Equal(((string)bom["BOMId"], (string)route["RouteId"]), ((string)line["BOMId"], (string)line["RouteId"]));
      }

      [Fact]
      public void CreateBomRoutes_WithoutASavedConfiguration_ReportsNoAssembly()
      {
         UseAx(MSAxVersion.AX7);
         MSAxIntegrator integrator = Connected(MSAxConfigurableType.SalesOrder, "SO-0002");

         // SO-0002 has no saved configuration, so there is no assembly to pass; an empty list in
         // gives no responses and no BOM.
         Assert.Empty(integrator.CreateBomRoutes(new Renlerio.MSAx.Core.Entities.CreateBomInfo[0]));
         Assert.Empty(Ax.Rows("Boms"));
      }
   }
}
