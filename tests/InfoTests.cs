// The info job: what the integrator tells the host before any connection.
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MSAx.Core;
using Renlerio.MSAx.Web.Integrator;
using Xunit;

namespace Tests
{
   public class InfoTests
   {
      [Fact]
      public void Info_DescribesTheIntegrationAndRefusesAnEmptyQuery()
      {
         // The integrator is never connected, so every value below is available from construction
         // alone.
         using (var integrator = new MSAxIntegrator(new WebIntegratorExecutionContext()))
         {
            Assert.Equal("Microsoft Finance and Operations", integrator.IntegrationSystem);
            Assert.Equal(new[] { "SalesOrder", "SalesQuotation" }, integrator.GetConfigurableEntities());
            Assert.Equal("MSAx", integrator["integrationtarget"]);
            Assert.Equal("key", integrator.KeyColumnName);
            // An empty query gives null rather than a result.
            Assert.Null(integrator.ExecuteQuery(""));
         }
      }

      [Theory]
      [InlineData(MSAxVersion.AX2012, "MSAX")]
      [InlineData(MSAxVersion.AX7, "MSAX7")]
      public void DefaultTheme_FollowsTheAxVersion(MSAxVersion version, string theme)
      {
         // AxSettings is static, so the version is put back in finally; otherwise later tests
         // would start with this one's version.
         MSAxVersion before = AxSettings.AxVersion;
         try
         {
            AxSettings.AxVersion = version;
            // The default theme follows the static version setting, "MSAX" for AX2012 and "MSAX7"
            // for AX7.
            Assert.Equal(theme, MSAxIntegrator.DefaultTheme);
         }
         finally { AxSettings.AxVersion = before; }
      }
   }
}
