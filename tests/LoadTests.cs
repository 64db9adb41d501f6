// The connect and load jobs, for each AX version.
using System.Linq;
using Renlerio.Common.Messaging;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MSAx.Web.Integrator;
using Xunit;

namespace Tests
{
   public class LoadTests : AxTest
   {
      [Theory]
      [InlineData(MSAxVersion.AX2009)]
      [InlineData(MSAxVersion.AX2012)]
      [InlineData(MSAxVersion.AX7)]
      public void Load_WithContext_ReturnsTheSavedConfigurationAndAContext(MSAxVersion version)
      {
         UseAxForAdmin(version);
         // Load connects by itself from the connect parameters, with no earlier Connect call.
         LoadResult result = NewIntegrator().Load(new LoadParameters
         {
            ConnectParameters = Connection(MSAxConfigurableType.SalesOrder, "SO-0003"), PerformAcquireContext = true
         });

         Assert.True(result.Succeeded);
         // The saved configuration of SO-0003 has a quantity of 3; the cast fails if Load returns
         // another kind of result.
         Assert.Contains("qty=\"3\"", ((FullXmlLoadResult)result).ConfigurationXml);
         // A context is expected only because PerformAcquireContext is set above.
         Assert.Contains("<headerid>SO-0003</headerid>", result.Context.XmlContext);
      }

      [Theory]
      [InlineData(MSAxVersion.AX2009)]
      [InlineData(MSAxVersion.AX2012)]
      [InlineData(MSAxVersion.AX7)]
      public void Load_OfADocumentWithoutConfiguration_SucceedsWithNoXmlAndNoContext(MSAxVersion version)
      {
         UseAxForAdmin(version);
         // PerformAcquireContext is not set here, unlike the first load test.
         LoadResult result = NewIntegrator().Load(new LoadParameters { ConnectParameters = Connection(MSAxConfigurableType.SalesOrder, "SO-0002") });

         Assert.True(result.Succeeded);
         // Null here, whereas GetConfigurationXml returns an empty string for a document without a
         // configuration.
         Assert.Null(((FullXmlLoadResult)result).ConfigurationXml);
         Assert.Null(result.Context);
      }

      // The company approves BOMs: a user without a worker cannot connect unless the HcmWorkerId setting names one.
      [Theory]
      [InlineData(MSAxVersion.AX2009, "admin")] // AX2009 makes no user lookup
      [InlineData(MSAxVersion.AX2012, "guest")]
      [InlineData(MSAxVersion.AX7, "guest@contoso.com")]
      public void Connect_UserWithoutWorker_FailsUnlessAWorkerIsConfigured(MSAxVersion version, string user)
      {
         // No worker setting: for AX2009 even "admin" fails, since there is no user lookup; for
         // the other versions the guest user has no worker.
         UseAx(version);
         Assert.False(NewIntegrator().Connect(Connection(MSAxConfigurableType.SalesOrder, "SO-0001", user)));

         // UseAx again clears the cached worker ids and the user state, so this fresh integrator
         // cannot reuse anything from the failed attempt.
         UseAx(version, "000123");
         Assert.True(NewIntegrator().Connect(Connection(MSAxConfigurableType.SalesOrder, "SO-0001", user)));
      }

      [Fact]
      public void Load_Ax7_SendsTheDataServiceMessageOncePerRun()
      {
         UseAx(MSAxVersion.AX7);
         var context = new WebIntegratorExecutionContext();
         int count = 0;
         // Counts Information messages beginning with "Using the Dynamics 365"; FuncGetMessage
         // builds the text only when called.
         context.MessageChannels.MessageSent += (s, e) =>
         {
            if (e.MessageType == MessageType.Information && e.FuncGetMessage().StartsWith("Using the Dynamics 365")) count++;
         };

         MSAxIntegrator integrator = NewIntegrator(context);
         var load = new LoadParameters { ConnectParameters = Connection(MSAxConfigurableType.SalesOrder, "SO-0003"), PerformAcquireContext = true };

         Assert.True(integrator.Load(load).Succeeded);
         // After a load the integrator exposes the configuration under "configxml".
         Assert.NotNull(integrator["configxml"]);
         Assert.Equal(1, count);

         // A second load on the same integrator sends the message again, so it is sent once per
         // Load call, not once per integrator.
         integrator.Load(load);
         Assert.Equal(2, count);
      }
   }
}
