/*
 * Maps each AX configurable type to the OData entity set, key fields and filter fields that reach
 * it, and builds from them the URIs that read one entity by key or many by filter. Every request
 * goes through the context's AxDataBridge.Execute, and each JSON result is loaded into an
 * MSAxEntity and handed to the bridge's OnRead, just as each new entity is handed to OnCreated.
 * For company-specific types, dataAreaId set to the context's company name comes first in every
 * key, filter and new entity. Only the system and person user types depend on the AX version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MPC.Common.Network.WebClients;
using Renlerio.MPC.Common.Network.WebClients.OData;

namespace Renlerio.MSAx.Core.Sdk
{
   /// <summary>Reads AX entities by type through the context's data bridge.</summary>
   public static class AxProxiesManager
   {
      /// <summary>
      /// GetEntityType searches this table in order and returns the first match. A type given
      /// filter fields is selected by its parent document, so order lines are filtered by
      /// SalesOrderNumber while being read singly by InventTransId; a type given none is filtered
      /// by its keys.
      /// </summary>
      private static readonly MSAxEntityType[] _types =
      {
         new MSAxEntityType(MSAxConfigurableType.SalesOrder, "ExpSalesOrderHeaders", true, new[] { "SalesOrderNumber" }),
         new MSAxEntityType(MSAxConfigurableType.SalesQuotation, "ExpSalesQuotationHeaders", true, new[] { "SalesQuotationNumber" }),
         new MSAxEntityType(MSAxConfigurableType.SalesOrderLine, "SalesOrderLines", true, new[] { "InventTransId" }, new[] { "SalesOrderNumber" }),
         new MSAxEntityType(MSAxConfigurableType.SalesQuotationLine, "SalesQuotationLines", true, new[] { "InventTransId" }, new[] { "SalesQuotationNumber" }),
         new MSAxEntityType(MSAxConfigurableType.ExpConfiguration, "ExpConfigurations", true, new[] { "ConfigId", "ConfigType" }),
         new MSAxEntityType(MSAxConfigurableType.HcmWorker, "Workers", false, new[] { "PersonPartyNumber" }),
         new MSAxEntityType(MSAxConfigurableType.SecurityAssignments, "SecurityUserRoleAssociations", false, new[] { "UserId" }),
         new MSAxEntityType(MSAxConfigurableType.Customer, "Customers", true, new[] { "CustomerAccount" }),
         new MSAxEntityType(MSAxConfigurableType.Item, "ReleasedProducts", true, new[] { "ItemId" }),
         new MSAxEntityType(MSAxConfigurableType.Bom, "Boms", true, new[] { "BOMId" }),
         new MSAxEntityType(MSAxConfigurableType.BomLine, "BomLines", true, new[] { "BOMId", "LineNum" }, new[] { "BOMId" }),
         new MSAxEntityType(MSAxConfigurableType.Route, "Routes", true, new[] { "RouteId" }),
         new MSAxEntityType(MSAxConfigurableType.CompanySettings, "ExpCompanySettings", true, new string[0]),
      };

      // AX7 finds users by their sign-in name and persons by name; the older versions by their ids.
      private static readonly MSAxEntityType _ax7SystemUser = new MSAxEntityType(MSAxConfigurableType.SystemUser, "SystemUsers", false, new[] { "Alias" });
      private static readonly MSAxEntityType _systemUser = new MSAxEntityType(MSAxConfigurableType.SystemUser, "SystemUsers", false, new[] { "NetworkAlias" });
      private static readonly MSAxEntityType _ax7PersonUser = new MSAxEntityType(MSAxConfigurableType.PersonUser, "PersonUsers", false, new[] { "PersonName" });
      private static readonly MSAxEntityType _personUser = new MSAxEntityType(MSAxConfigurableType.PersonUser, "PersonUsers", false, new[] { "UserId" });

      public static MSAxEntityType GetEntityType(IDynamicServiceContext context, MSAxConfigurableType type)
      {
         // Every AX version other than AX7 gets the id-keyed user types.
         bool ax7 = context.AxIdentifier.AxVersion == MSAxVersion.AX7;
         switch (type)
         {
            case MSAxConfigurableType.SystemUser: return ax7 ? _ax7SystemUser : _systemUser;
            case MSAxConfigurableType.PersonUser: return ax7 ? _ax7PersonUser : _personUser;
            default:
               // A type missing from the table gets an entity set named after the enum value,
               // company-specific and with no keys. Type X in company C1 then has the key address
               // X(dataAreaId='C1').
               return _types.FirstOrDefault(t => t.Type == type) ?? new MSAxEntityType(type, type.ToString(), true, new string[0]);
         }
      }

      /// <summary>The entity with the given key values, or null when AX has none.</summary>
      public static MSAxEntity GetEntity(IDynamicServiceContext context, MSAxConfigurableType type, params string[] keys)
      {
         // The key values are matched to the type's Keys by position, after dataAreaId. Extra
         // values are dropped, and a missing value leaves its field out of the address.
         MSAxEntityType entityType = GetEntityType(context, type);
         JObject json = context.AxDataBridge.Execute<JObject>(HttpMethod.Get, KeyUri(context, entityType, keys), null, true);
         // Only a null result becomes null; every other response is loaded as an existing entity.
         return json == null ? null : Read(context, entityType, json);
      }

      /// <summary>The entities whose filter fields hold the given values, read page by page.</summary>
      public static IEnumerable<MSAxEntity> GetEntities(IDynamicServiceContext context, MSAxConfigurableType type, string[] values)
      {
         MSAxEntityType entityType = GetEntityType(context, type);
         // With values ["SO-1"] for SalesOrderLine in company C1, this gives dataAreaId eq 'C1'
         // and SalesOrderNumber eq 'SO-1'.
         var clauses = Pairs(context, entityType, entityType.FilterFields, values).Select(p => $"{p.Key} eq '{Quote(p.Value)}'");
         var uri = new FluentUri(entityType.EntitySet).AddParameter("$filter", string.Join(" and ", clauses));
         var result = new List<MSAxEntity>();
         // Follows the response's next-page link until a page has none. All pages are gathered
         // into one list before it returns, so the whole result is read before the caller sees any
         // of it.
         while (uri != null)
         {
            var page = context.AxDataBridge.Execute<EntitySetResponse<JObject>>(HttpMethod.Get, uri);
            result.AddRange(page.Values.Select(json => Read(context, entityType, json)));
            uri = page.NextPage == null ? null : new FluentUri(page.NextPage.AbsoluteUri);
         }
         return result;
      }

      /// <summary>A new entity of the type, not yet in AX.</summary>
      public static MSAxEntity GetDefaultEntityInstance(IDynamicServiceContext context, MSAxConfigurableType type)
      {
         var entity = new MSAxEntity(GetEntityType(context, type), true);
         // The company is filled in before OnCreated runs, so the bridge's hook already sees it.
         if (entity.EntityType.CompanySpecific) entity.Properties["dataAreaId"] = context.AxIdentifier.Company.Name;
         context.AxDataBridge.OnCreated(entity);
         return entity;
      }

      /// <summary>The address of an entity by its own key values.</summary>
      internal static FluentUri KeyUri(IDynamicServiceContext context, MSAxEntity entity) =>
         KeyUri(context, entity.EntityType, entity.EntityType.Keys.Select(k => entity.Properties[k]?.ToString()).ToArray());

      /// <summary>
      /// The key of SalesOrder SO-1 in company C1 gives
      /// ExpSalesOrderHeaders(dataAreaId='C1',SalesOrderNumber='SO-1'). Each value is quote-doubled
      /// first and then URI-escaped, dataAreaId included.
      /// </summary>
      private static FluentUri KeyUri(IDynamicServiceContext context, MSAxEntityType type, string[] keys) =>
         new FluentUri(type.EntitySet + "(" + string.Join(",", Pairs(context, type, type.Keys, keys)
            .Select(p => $"{p.Key}='{Uri.EscapeDataString(Quote(p.Value))}'")) + ")");

      private static IEnumerable<KeyValuePair<string, string>> Pairs(IDynamicServiceContext context, MSAxEntityType type, string[] fields, string[] values)
      {
         // dataAreaId is not part of Keys or FilterFields, so the values still line up with the
         // fields from index 0. The loop stops at the shorter of the two arrays.
         if (type.CompanySpecific) yield return new KeyValuePair<string, string>("dataAreaId", context.AxIdentifier.Company.Name);
         for (int i = 0; i < fields.Length && i < values.Length; i++) yield return new KeyValuePair<string, string>(fields[i], values[i]);
      }

      /// <summary>
      /// A null becomes an empty literal, and single quotes are doubled as OData string literals
      /// need, so O'Neil becomes O''Neil.
      /// </summary>
      private static string Quote(string value) => (value ?? string.Empty).Replace("'", "''");

      private static MSAxEntity Read(IDynamicServiceContext context, MSAxEntityType type, JObject json)
      {
         // isNew is false because the entity came from AX. OnRead runs only after Load, so the
         // bridge sees the loaded values.
         var entity = new MSAxEntity(type, false);
         entity.Load(json);
         context.AxDataBridge.OnRead(entity);
         return entity;
      }
   }
}
