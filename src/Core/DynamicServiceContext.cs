/*
 * Holds the per-connection state that the integrator, its data bridge and the extension share:
 * identity, credentials, the document being worked on and the records a save processes. The
 * constructor ties the bridge back to this context, and the bridge's web client reads the root URL
 * and bearer header from here. Company settings are fetched on first use and kept. Bearer headers
 * are recomputed on each read, preferring the user's credential over the service account's.
 */
using System.Collections.Generic;
using Renlerio.Core.Network.Security;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MPC.Common.Integration.MSAx.Configuration;
using Renlerio.MPC.Common.Integration.MSAx.Service.DataContracts;
using Renlerio.MSAx.Core.Config;
using Renlerio.MSAx.Core.Entities;
using Renlerio.MSAx.Core.Sdk;

namespace Renlerio.MSAx.Core
{
   public interface IDynamicServiceContext
   {
      AxWebIntegratorExtensionBase Extension { get; }
      WebIntegratorExecutionContext ExecutionContext { get; }
      AxIdentifier AxIdentifier { get; }
      AxDataBridge AxDataBridge { get; }
      AxEntityIdentifier EntityIdentifier { get; set; }
      IAxCompanySettings CompanySettings { get; }
      string UsedOAuthHeader { get; }
      string HcmWorkerId { get; set; }
      SaveContext SaveContext { get; set; }
      SaveProcessFlags ProcessFlags { get; set; }
      int AxLineItemId { get; set; }
      IEnumerable<MSAxEntity> ExistingLines { get; set; }
      MSAxConfigurableType LineTypeId { get; }
      IEnumerable<ExpAxProcessedRecordResult> ProcessedRecords { get; }
      void AddProcessedRecord(MSAxEntity entity, string entityId, ExpAxResultType resultType, bool success = true, string message = null);
      AxMappedPropertyRegistry GetMappedPropRegistryForSeries(string seriesId);
   }

   /// <summary>The connection to AX for one integrator: identity, credentials, data bridge and the state of a save.</summary>
   public class DynamicServiceContext : IDynamicServiceContext
   {
      private readonly List<ExpAxProcessedRecordResult> _processedRecords = new List<ExpAxProcessedRecordResult>();
      private IAxCompanySettings _companySettings;

      public DynamicServiceContext(AxWebIntegratorExtensionBase extension, WebIntegratorExecutionContext executionContext,
         AxIdentifier axIdentifier, AxDataBridge axDataBridge, AxConnectParameters connectParameters)
      {
         Extension = extension;
         ExecutionContext = executionContext;
         AxIdentifier = axIdentifier;
         AxDataBridge = axDataBridge;
         ConnectParameters = connectParameters;
         // The bridge's client reads Context.AxIdentifier and Context.UsedOAuthHeader, so this
         // back-reference must be set before the bridge makes any request.
         axDataBridge.Context = this;
      }

      public AxWebIntegratorExtensionBase Extension { get; }
      public WebIntegratorExecutionContext ExecutionContext { get; }
      public AxIdentifier AxIdentifier { get; }
      public AxDataBridge AxDataBridge { get; }
      public AxConnectParameters ConnectParameters { get; set; }
      public AxEntityIdentifier EntityIdentifier { get; set; }
      /// <summary>
      /// ??= assigns only after the constructor succeeds, so when a company has no settings, each
      /// access throws again rather than caching a failure.
      /// </summary>
      public IAxCompanySettings CompanySettings => _companySettings ??= new AxCompanySettings(this);

      public AxWhoAmI WhoAmI { get; set; }
      public string HcmWorkerId { get; set; }
      public string PersonId { get; set; }

      public SaveContext SaveContext { get; set; }
      public SaveProcessFlags ProcessFlags { get; set; }
      public int AxLineItemId { get; set; }
      public IEnumerable<MSAxEntity> ExistingLines { get; set; }

      /// <summary>
      /// Every type other than SalesQuotation, including a null EntityIdentifier, maps to
      /// SalesOrderLine.
      /// </summary>
      public MSAxConfigurableType LineTypeId =>
         EntityIdentifier?.Type == MSAxConfigurableType.SalesQuotation ? MSAxConfigurableType.SalesQuotationLine : MSAxConfigurableType.SalesOrderLine;

      public IAuthCredential GetServiceAuthCredentials() => AxIdentifier.AuthCredentials;
      public IAuthCredential GetUserAuthCredentials() => ConnectParameters?.AuthCredentials;

      /// <summary>The bearer header of the user's own token or sign-in, or null.</summary>
      public string OAuthHeader => BearerHeader(GetUserAuthCredentials());

      /// <summary>The bearer header of the service account's sign-in, or null.</summary>
      public string ServiceAccountOAuthHeader => BearerHeader(GetServiceAuthCredentials());

      /// <summary>
      /// A null or empty user header falls back to the service account's header, which may itself
      /// be null.
      /// </summary>
      public string UsedOAuthHeader => OAuthHeader is string header && header.Length > 0 ? header : ServiceAccountOAuthHeader;

      /// <summary>
      /// Only a token credential or an Azure sign-in produces a header; a plain user name and
      /// password credential yields null. An Azure sign-in calls AcquireToken on every read.
      /// </summary>
      private static string BearerHeader(IAuthCredential credential)
      {
         switch (credential)
         {
            case AuthTokenCredential token: return "Bearer " + token.Token;
            case AzurePublicClientUserNamePasswordCredential signIn: return "Bearer " + signIn.AcquireToken();
            default: return null;
         }
      }

      public IEnumerable<ExpAxProcessedRecordResult> ProcessedRecords => _processedRecords;

      /// <summary>
      /// Records are appended in call order. The entity type name comes from ConcreteType and is
      /// null when the entity is null.
      /// </summary>
      public void AddProcessedRecord(MSAxEntity entity, string entityId, ExpAxResultType resultType, bool success = true, string message = null) =>
         _processedRecords.Add(new ExpAxProcessedRecordResult
         {
            EntityType = entity?.ConcreteType?.Name, EntityId = entityId, ResultType = resultType, Success = success, Message = message
         });

      /// <summary>
      /// Each call builds a new registry; nothing is cached per series.
      /// </summary>
      public AxMappedPropertyRegistry GetMappedPropRegistryForSeries(string seriesId) => new AxMappedPropertyRegistry(seriesId);
   }
}
