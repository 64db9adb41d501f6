/*
 * Declares the AX jobs an integrator adds to the base web integrator, the extension hooks that run
 * around loading and saving configuration XML, and the small result and identifier types these
 * exchange. AxIntegratorBroker only holds such an integrator so the host can reach these jobs.
 * AxIntegratorExtensionUtility routes each hook through the context's Extension; when no extension
 * is set it returns the XML it was given, or does nothing. AxContext bundles the service context,
 * the document entity and its line entities for those hooks.
 */
using System;
using System.Collections.Generic;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MPC.Common.Integration.MSAx.Service.DataContracts;
using Renlerio.MSAx.Core.Entities;
using Renlerio.MSAx.Core.Sdk;

namespace Renlerio.MSAx.Core
{
   /// <summary>An integrator that also creates BOMs and routes and saves configurations into AX documents.</summary>
   public abstract class AXWebIntegratorBase : WebIntegratorBase
   {
      protected AXWebIntegratorBase(WebIntegratorExecutionContext executionContext) : base(executionContext) { }

      public abstract List<CreateBomInfo> GetAssemblyItems();
      public abstract CreateBomsResponse[] CreateBomRoutes(IEnumerable<CreateBomInfo> lineItems);
      public abstract IEnumerable<ExpAxProcessedRecordResult> SaveAxConfiguration(SaveProcessFlags processFlags);
   }

   /// <summary>Hands the host the integrator's AX jobs.</summary>
   public class AxIntegratorBroker : IWebIntegratorBroker
   {
      public AxIntegratorBroker(AXWebIntegratorBase integrator) { Integrator = integrator; }
      public AXWebIntegratorBase Integrator { get; }
   }

   public class MSAxIntegratorException : Exception
   {
      public MSAxIntegratorException(string message) : base(message) { }
   }

   public enum CreateBomsResult { Success, Error }

   public class CreateBomsResponse
   {
      public string ItemId { get; set; }
      public CreateBomsResult Result { get; set; }
   }

   /// <summary>What an extension sees of a load or a save: the document and the lines being saved.</summary>
   public class AxContext
   {
      public AxContext(IDynamicServiceContext dynamicServiceContext, MSAxEntity axEntity, List<MSAxEntity> lineItemAxEntities = null)
      {
         DynamicServiceContext = dynamicServiceContext;
         AxEntity = axEntity;
         // A null line list becomes an empty list, so hooks can enumerate LineItemAxEntities
         // without a null check.
         LineItemAxEntities = lineItemAxEntities ?? new List<MSAxEntity>();
      }

      public IDynamicServiceContext DynamicServiceContext { get; set; }
      public MSAxEntity AxEntity { get; }
      public List<MSAxEntity> LineItemAxEntities { get; }
   }

   /// <summary>The extension that the host creates for the integrator; each default passes through.</summary>
   public class AxWebIntegratorExtensionBase : WebIntegratorExtensionBase
   {
      public virtual void OnImportConfiguration(ref string configurationXml) { }
      /// <summary>
      /// By default every user gets full access.
      /// </summary>
      public virtual UserAccess GetUserAccess(AxContext context) => UserAccess.Full;
      public virtual string RetrieveSeriesModelConstraints(AxContext context) => null;
      public virtual ModelChangeBehavior? RetrieveModelChangeBehavior(AxContext context) => null;
      public virtual void BeforeLoadConfigXml(AxContext context) { }
      /// <summary>
      /// By default the XML is returned unchanged, so loading behaves as if there were no
      /// extension.
      /// </summary>
      public virtual string AfterLoadConfigXml(AxContext context, string configXml) => configXml;
      /// <summary>
      /// abort is passed by reference; an override sets it to true to ask that the save be
      /// abandoned, and AfterSaveToAx later receives that outcome as aborted.
      /// </summary>
      public virtual void BeforeSaveToAx(AxContext context, string configXml, ref bool abort) { }
      public virtual void AfterSaveToAx(AxContext context, string configXml, bool aborted) { }
   }

   /// <summary>Calls the context's extension at the load and save hooks.</summary>
   public static class AxIntegratorExtensionUtility
   {
      public static void BeforeLoadConfigXmlAx(IDynamicServiceContext context, AxContext axContext) =>
         context.Extension?.BeforeLoadConfigXml(axContext);

      /// <summary>
      /// With no extension the XML passes through unchanged.
      /// </summary>
      public static string AfterLoadConfigXmlAx(IDynamicServiceContext context, AxContext axContext, string configXml) =>
         context.Extension == null ? configXml : context.Extension.AfterLoadConfigXml(axContext, configXml);

      public static void BeforeSaveToAx(IDynamicServiceContext context, AxContext axContext, string configXml, ref bool abort)
      {
         // With no extension abort keeps the value the caller passed in.
         context.Extension?.BeforeSaveToAx(axContext, configXml, ref abort);
      }

      public static void AfterSaveToAx(IDynamicServiceContext context, AxContext axContext, string configXml, bool aborted) =>
         context.Extension?.AfterSaveToAx(axContext, configXml, aborted);
   }
}

namespace Renlerio.MSAx.Core.Entities
{
   public class AxEntityIdentifier
   {
      public string Company { get; set; }
      public string Id { get; set; }
      public MSAxConfigurableType Type { get; set; }
   }

   /// <summary>An assembly of a saved configuration, for which a BOM and a route can be created.</summary>
   public class CreateBomInfo
   {
      public CreateBomInfo(string itemId, string name, string rid, string configLineNo, bool create)
      {
         ItemId = itemId; Name = name; Rid = rid; ConfigLineNo = configLineNo; Create = create;
      }

      public string ItemId { get; }
      public string Name { get; }
      public string Rid { get; }
      public string ConfigLineNo { get; }
      /// <summary>
      /// Kept apart from the identifying fields, so a caller can list an assembly while marking
      /// whether it should be created.
      /// </summary>
      public bool Create { get; }
   }
}

namespace Renlerio.MSAx.Web.WebsiteUtilities
{
   /// <summary>Diagnostic levels for Log.WriteDiagIf.</summary>
   public static class DebugLevel
   {
      public const int General = 1;
   }
}
