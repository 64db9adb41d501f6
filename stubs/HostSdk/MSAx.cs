// Stand-in for the host's Microsoft Dynamics AX contracts.
using System;
using Renlerio.Core.Network.Security;
using Renlerio.MPC.Common.Integration;

namespace Renlerio.MPC.Common.Integration.MSAx
{
   public enum MSAxVersion { AX2009, AX2012, AX7 }

   public enum MSAxConfigurableType
   {
      None, SalesOrder, SalesQuotation, SalesOrderLine, SalesQuotationLine, SalesQuotationTemplate,
      ProjectQuotation, ProjectOrder, RFQ, Invoice, ExpConfiguration, ExpConfigurationItem,
      SystemUser, PersonUser, HcmWorker, SecurityAssignments,
      Customer, Item, Bom, BomLine, Route, CompanySettings
   }

   [Flags]
   public enum SaveProcessFlags
   {
      None = 0,
      UpdateExisting = 1, ValidateBomAndRoutes = 2, TryCreateCoilReels = 4,
      CreateXmlIfNeeded = 8, Check4Assemblies = 16, CheckOrderBomsOrRoutes = 32,
      CompleteAxRecord = 64, CreateBOMRoutes = 128, KnockoutBOMRoutes = 256
   }

   public class AxCompanyIdentifier
   {
      public AxCompanyIdentifier(string name) { Name = name; }
      public string Name { get; }
   }

   public class AxIdentifier
   {
      public AxIdentifier(MSAxVersion version, string serverInstance, string webServiceServer, int webServicePort,
         int netTcpEndpointPort, bool webServiceSslEnabled, AxCompanyIdentifier company, IAuthCredential authCredentials)
      {
         AxVersion = version; ServerInstance = serverInstance; WebServiceServer = webServiceServer;
         WebServicePort = webServicePort; NetTcpEndpointPort = netTcpEndpointPort;
         WebServiceSSLEnabled = webServiceSslEnabled; Company = company; AuthCredentials = authCredentials;
      }

      public MSAxVersion AxVersion { get; }
      public string ServerInstance { get; }
      public string WebServiceServer { get; }
      public int WebServicePort { get; }
      public int NetTcpEndpointPort { get; }
      public bool WebServiceSSLEnabled { get; }
      public AxCompanyIdentifier Company { get; }
      public IAuthCredential AuthCredentials { get; }

      public string GetRootWebServiceUrl() =>
         $"{(WebServiceSSLEnabled ? "https" : "http")}://{WebServiceServer}:{WebServicePort}";
   }

   public class AxConnectParameters : IWebIntegratorConnect
   {
      public string Company { get; set; }
      public string EntityId { get; set; }
      public MSAxConfigurableType EntityType { get; set; }
      public IAuthCredential AuthCredentials { get; set; }
   }
}

namespace Renlerio.MPC.Common.Integration.MSAx.Configuration
{
   /// <summary>Names of company settings read through GetSetting.</summary>
   public static class CSK
   {
      public const string InvoiceAutoDetailProcPhase = "InvoiceAutoDetailProcPhase";
   }

   public static class ProcPhaseInvoice
   {
      public const string COST_CALCULATION_BUILD = "CostCalculationBuild";
   }

   public interface IAxCompanySettings
   {
      bool ApproveBoms { get; }
      bool ApproveRoutes { get; }
      string DefaultCustomer { get; }
      string GetDefaultValue(MSAxConfigurableType type, string fieldName);
      string GetSetting(MSAxConfigurableType type, string key);
   }
}

namespace Renlerio.MPC.Common.Integration.MSAx.Service.DataContracts
{
   public enum ExpAxResultType { Success, SalesHeader, Error }

   public class ExpAxProcessedRecordResult
   {
      public string EntityType { get; set; }
      public string EntityId { get; set; }
      public ExpAxResultType ResultType { get; set; }
      public bool Success { get; set; }
      public string Message { get; set; }
      public override string ToString() => $"{EntityType} {EntityId}: {ResultType}{(Success ? "" : " (failed)")} {Message}".TrimEnd();
   }
}
