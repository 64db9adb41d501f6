using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Renlerio.Core.Utility;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MPC.Common.Network.WebClients;
using Renlerio.MPC.Common.Network.WebClients.Authentication;
using Renlerio.MPC.Utilities.DynamicServiceProxy;
using Renlerio.MSAx.Core.Entities;
using Renlerio.MSAx.Core.Sdk;

namespace Renlerio.MSAx.Core
{
   /// <summary>
   /// Reaches AX for one version through the OData web client: reads and writes entities and the
   /// saved configuration XML of the document.
   /// </summary>
   public abstract class AxDataBridge : IDisposable
   {
      private static readonly HttpStatusCode[] _okOrNotFound = { HttpStatusCode.OK, HttpStatusCode.Created, HttpStatusCode.NoContent, HttpStatusCode.NotFound };
      private WebApiClient _client;

      protected AxDataBridge(AxEntityIdentifier entityIdentifier)
      {
         EntityIdentifier = entityIdentifier;
      }

      public AxEntityIdentifier EntityIdentifier { get; }
      public IDynamicServiceContext Context { get; internal set; }
      public DynamicEntityType SalesEntityType { get; set; }

      /// <summary>The property of a sales document that holds its lines.</summary>
      public string LineItemPropertyName => GetLineItemPropertyName(EntityIdentifier?.Type ?? MSAxConfigurableType.SalesOrder);

      public static string GetLineItemPropertyName(MSAxConfigurableType documentType) =>
         documentType == MSAxConfigurableType.SalesQuotation ? "SalesQuotationLine" : "SalesLine";

      private WebApiClient Client => _client ??= new WebApiClient(
         new WebApiClientOptions(new Uri(Context.AxIdentifier.GetRootWebServiceUrl() + "/data/"), null, 5),
         new BearerTokenAuthStrategy(() => Context.UsedOAuthHeader));

      /// <summary>Runs one request; with notFoundIsNull a 404 gives default(T).</summary>
      public T Execute<T>(HttpMethod method, FluentUri uri, JToken body = null, bool notFoundIsNull = false)
      {
         var plan = new ExecutionPlan<T>(method, uri, body);
         if (notFoundIsNull) plan.ExpectedCodes = _okOrNotFound;
         Client.Execute(plan);
         try
         {
            return plan.Completion.Result;
         }
         catch (AggregateException e)
         {
            throw e.InnerException;
         }
      }

      /// <summary>Called for each entity read from AX.</summary>
      internal virtual void OnRead(MSAxEntity entity) { }

      /// <summary>Called for each entity created here.</summary>
      internal virtual void OnCreated(MSAxEntity entity) { }

      /// <summary>The saved configuration XML of the document, decompressed, or null.</summary>
      public virtual string GetConfigXml()
      {
         MSAxEntity config = GetConfigEntity();
         string xml = config?["ConfigXml"]?.Value as string;
         if (AxUtility.IsBase64(xml)) CompressionUtil.DecompressFromBase64(xml, out xml);
         return xml;
      }

      private MSAxEntity GetConfigEntity() => AxProxiesManager.GetEntity(Context, MSAxConfigurableType.ExpConfiguration, EntityIdentifier.Id, EntityIdentifier.Type.ToString());

      /// <summary>Writes the document's ExpConfigurations record.</summary>
      public virtual void SaveConfigurationXml(string xmlConfiguration, SaveType saveType)
      {
         MSAxEntity config = GetConfigEntity();
         if (config == null)
         {
            config = AxProxiesManager.GetDefaultEntityInstance(Context, MSAxConfigurableType.ExpConfiguration);
            config.Properties["ConfigId"] = EntityIdentifier.Id;
            config.Properties["ConfigType"] = EntityIdentifier.Type.ToString();
         }
         else
         {
            MarkSalesEntityForUpdate(config);
         }
         config.Properties["ConfigXml"] = xmlConfiguration;
         SaveEntity(config);
      }

      public virtual void MarkSalesEntityForUpdate(MSAxEntity entity) { }
      public virtual void MarkSalesLineForUpdate(MSAxEntity entity) { }

      /// <summary>Creates, deletes or updates the entity in AX.</summary>
      public virtual void SaveEntity(MSAxEntity entity)
      {
         if (entity.MarkedForDelete)
         {
            if (!entity.IsNew) Execute<JObject>(HttpMethod.Delete, AxProxiesManager.KeyUri(Context, entity));
         }
         else if (entity.IsNew)
         {
            Execute<JObject>(HttpMethod.Post, new FluentUri(entity.EntityType.EntitySet), entity.ToJson(p => p.Name != "action" && p.Value != null));
            entity.IsNew = false;
         }
         else
         {
            JObject changes = GetChanges(entity);
            if (changes != null && changes.HasValues)
               Execute<JObject>(new HttpMethod("PATCH"), AxProxiesManager.KeyUri(Context, entity), changes);
         }
      }

      /// <summary>The properties to send for an update, or null for none.</summary>
      protected abstract JObject GetChanges(MSAxEntity entity);

      public virtual void Dispose() => _client?.Dispose();
   }

   /// <summary>
   /// The AIF document bridges of AX2009 and AX2012: a sales document is read with its lines nested
   /// under LineItemPropertyName, every entity carries an action, and each nested line is saved by
   /// its action.
   /// </summary>
   public abstract class AxDocumentDataBridge : AxDataBridge
   {
      protected AxDocumentDataBridge(AxEntityIdentifier entityIdentifier) : base(entityIdentifier) { }

      internal override void OnRead(MSAxEntity entity)
      {
         entity.SetValue("action", "read", true);
         MSAxConfigurableType type = entity.ObjectType;
         if (type != MSAxConfigurableType.SalesOrder && type != MSAxConfigurableType.SalesQuotation) return;

         MSAxConfigurableType lineType = type == MSAxConfigurableType.SalesOrder ? MSAxConfigurableType.SalesOrderLine : MSAxConfigurableType.SalesQuotationLine;
         string number = entity.Properties[type == MSAxConfigurableType.SalesOrder ? "SalesOrderNumber" : "SalesQuotationNumber"]?.ToString();
         entity.SetMSAxDynamicValueList(GetLineItemPropertyName(type), AxProxiesManager.GetEntities(Context, lineType, new[] { number }));
      }

      internal override void OnCreated(MSAxEntity entity) => entity.SetValue("action", "create", true);

      public override void MarkSalesEntityForUpdate(MSAxEntity entity) => entity.SetValue("action", "update", true);
      public override void MarkSalesLineForUpdate(MSAxEntity entity) => entity.SetValue("action", "update", true);

      public override void SaveEntity(MSAxEntity entity)
      {
         base.SaveEntity(entity);
         if (entity.MarkedForDelete) return;
         foreach (MSAxEntity line in entity.GetMSAxDynamicValueList(GetLineItemPropertyName(entity.ObjectType)) ?? Enumerable.Empty<MSAxEntity>())
         {
            if (line.EntityType != null) SaveEntity(line);
         }
      }

      /// <summary>An AIF update sends the whole record, without its nested collections.</summary>
      protected override JObject GetChanges(MSAxEntity entity) =>
         "update".AreEqual(entity.GetValue("action") as string)
            ? entity.ToJson(p => p.Name != "action" && p.Value != null && !(p.Value is DynamicEntity) && p.DynamicValueList == null)
            : null;
   }
}
