/*
 * Turns a parsed configuration into AX records. Item ids are checked against released products.
 * Each configuration sales line is matched by Exp_recordid to an existing document line, or else
 * gets a new one. Each assembly gets a BOM and a route unless AX already has them. BOM and route
 * ids are built from the document id, the configuration line number and the record id, so a second
 * run for the same document finds the ones made before instead of creating them again.
 * SalesLineBomRouteWorker must hold its assemblies before Create, and it writes the ids onto the
 * assembly's sales line when one has been found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renlerio.Common.Utility;
using Renlerio.Core.Utility;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MSAx.Core.Entities;
using Renlerio.MSAx.Core.Sdk;

namespace Renlerio.MSAx.Core.Workers
{
   public static class ItemHelper
   {
      /// <summary>Throws, naming the item, when AX has no released product for one of the items.</summary>
      public static void VerifyItemsExist(IDynamicServiceContext context, IEnumerable<string> items)
      {
         // Duplicates differing only in case, such as ItemA and itema, cause one read. The first
         // missing item throws, so later items are not checked.
         foreach (string itemId in items.Distinct(StringComparer.OrdinalIgnoreCase))
         {
            if (AxProxiesManager.GetEntity(context, MSAxConfigurableType.Item, itemId) == null)
               throw new MSAxIntegratorException($"Item '{itemId}' does not exist in AX company '{context.AxIdentifier.Company.Name}'.");
         }
      }
   }

   public class SalesLineWorker
   {
      private readonly IDynamicServiceContext _context;

      public SalesLineWorker(IDynamicServiceContext context)
      {
         _context = context;
      }

      /// <summary>
      /// Gives each sales line of the configuration a document line: the existing line of the same
      /// record id when there is one, else a new line.
      /// </summary>
      public void UpdateAxSalesLines(AxConfiguration configuration)
      {
         // A working copy: each matched line is removed from it, so no two sales lines can claim
         // the same document line, even when record ids repeat. Lines left unmatched are not
         // touched here.
         var unused = (_context.ExistingLines ?? Enumerable.Empty<MSAxEntity>()).ToList();
         // Every line type other than a quotation line is treated as an order line.
         string numberField = _context.LineTypeId == MSAxConfigurableType.SalesQuotationLine ? "SalesQuotationNumber" : "SalesOrderNumber";

         foreach (AxSalesLine salesLine in configuration.SalesLines)
         {
            MSAxEntity line = unused.FirstOrDefault(l => (l.Properties["Exp_recordid"] as string).AreEqual(salesLine.Rid));
            if (line != null)
            {
               unused.Remove(line);
               // A reused line is kept and goes to AX as an update.
               line.MarkedForDelete = false;
               _context.AxDataBridge.MarkSalesLineForUpdate(line);
            }
            else
            {
               line = AxProxiesManager.GetDefaultEntityInstance(_context, _context.LineTypeId);
               line.Properties[numberField] = _context.EntityIdentifier.Id;
               // A fresh id of the first 12 hex digits of a new GUID, uppercased. For example,
               // 3f2504e0-4f89-11d3-9a0c-0305e82c3301 gives 3F2504E04F89.
               line.Properties["InventTransId"] = Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
            }

            // These fields are written to reused and new lines alike, so an existing line takes on
            // the configuration's current values.
            line.Properties["ItemId"] = salesLine.ItemId;
            line.Properties["Name"] = salesLine.Name;
            line.Properties["SalesQty"] = salesLine.Quantity;
            line.Properties["SalesPrice"] = salesLine.Price;
            line.Properties["Exp_linenumber"] = salesLine.ConfigLineNo;
            line.Properties["Exp_recordid"] = salesLine.Rid;
            line.Properties["Exp_nestedlinenumber"] = salesLine.NestedLineNum;
            // ApplySalesLinesToAssemblies looks here first when it gives an assembly its line.
            salesLine.NewLine = line;
         }
      }
   }

   public class CustomerWorker
   {
      private readonly IDynamicServiceContext _context;

      public CustomerWorker(IDynamicServiceContext context)
      {
         _context = context;
      }

      /// <summary>The customer account of the sales document, read when the document is not given.</summary>
      public string getCustomerId(MSAxConfigurableType type, string id, MSAxEntity salesEntity)
      {
         // The header is read only when none is passed in. If AX has no such document, the result
         // is null.
         salesEntity ??= AxProxiesManager.GetEntity(_context, type, id);
         // A quotation keeps its customer in RequestingCustomerAccountNumber; every other type is
         // read from OrderingCustomerAccountNumber.
         string field = type == MSAxConfigurableType.SalesQuotation ? "RequestingCustomerAccountNumber" : "OrderingCustomerAccountNumber";
         return salesEntity?.Properties[field] as string;
      }

      public MSAxEntity GetCustomer(string customerId) => AxProxiesManager.GetEntity(_context, MSAxConfigurableType.Customer, customerId);

      public MSAxEntity GetDefaultCustomer() => GetCustomer(_context.CompanySettings.DefaultCustomer);
   }

   /// <summary>Creates in AX the BOM and the route of each assembly of a configuration.</summary>
   public class SalesLineBomRouteWorker
   {
      private readonly IDynamicServiceContext _context;
      /// <summary>
      /// Collects assemblies across PrepareAssemblies calls until one of them clears the list.
      /// Create works on whatever is held at the time.
      /// </summary>
      private readonly List<AxAssembly> _assemblies = new List<AxAssembly>();

      public SalesLineBomRouteWorker(IDynamicServiceContext context)
      {
         _context = context;
      }

      public IEnumerable<AxAssembly> AssemblyItems => _assemblies;

      public void PrepareAssemblies(AxConfiguration configuration, bool clear)
      {
         if (clear) _assemblies.Clear();
         _assemblies.AddRange(configuration.Assemblies);
      }

      /// <summary>The assemblies of every line item of the configuration, with their lines among the context's existing lines.</summary>
      public void PrepareAssembliesFromConfigXml(string configXml)
      {
         // These configurations never pass through SalesLineWorker, so their sales lines have no
         // NewLine. Each assembly's line therefore comes from the context's existing lines with
         // the same Exp_linenumber and Exp_recordid. Passing false keeps the assemblies of earlier
         // lines.
         foreach (ConfigLine line in new ConfigEntity(configXml, true).Lines)
         {
            var configuration = new AxConfiguration(_context, line);
            configuration.ApplySalesLinesToAssemblies(_context);
            PrepareAssemblies(configuration, false);
         }
      }

      /// <summary>
      /// Stops at the first failure.
      /// </summary>
      public void Create() => Create(true);

      /// <summary>
      /// Creates each assembly's BOM, with its components, and its route unless AX has them,
      /// approved by the context's worker when the company asks, and sets their ids on the
      /// assembly's sales line.
      /// </summary>
      public void Create(bool throwOnError)
      {
         foreach (AxAssembly assembly in _assemblies)
         {
            try
            {
               // Document SO-1, configuration line id 2 (so ConfigLineNo 3) and record id R7 give
               // BOM-SO-1-3-R7 and RTE-SO-1-3-R7.
               string suffix = $"{_context.EntityIdentifier.Id}-{assembly.ConfigLineNo}-{assembly.Rid}";
               string bomId = "BOM-" + suffix, routeId = "RTE-" + suffix;
               // Components are written only when the BOM header is new, so an existing BOM keeps
               // its lines. The BOM and the route are checked separately, so a missing route is
               // still created when the BOM exists.
               if (AxProxiesManager.GetEntity(_context, MSAxConfigurableType.Bom, bomId) == null)
               {
                  CreateHeader(MSAxConfigurableType.Bom, "BOMId", bomId, assembly, _context.CompanySettings.ApproveBoms);
                  int lineNum = 0;
                  foreach (ConfigItem component in assembly.Components)
                  {
                     MSAxEntity bomLine = AxProxiesManager.GetDefaultEntityInstance(_context, MSAxConfigurableType.BomLine);
                     bomLine.Properties["BOMId"] = bomId;
                     // Lines are numbered 1, 2, 3 in component order. Only the assembly's direct
                     // items are listed, not the items nested under them.
                     bomLine.Properties["LineNum"] = (decimal)++lineNum;
                     bomLine.Properties["ItemId"] = component.Id;
                     bomLine.Properties["Qty"] = component.Quantity;
                     AxUtility.SaveEntity(_context, bomLine);
                  }
               }
               if (AxProxiesManager.GetEntity(_context, MSAxConfigurableType.Route, routeId) == null)
                  CreateHeader(MSAxConfigurableType.Route, "RouteId", routeId, assembly, _context.CompanySettings.ApproveRoutes);

               // With no matched sales line the BOM and route are still created, but their ids are
               // set on no line. The line is changed in memory only; this method does not save it.
               if (assembly.SalesLine != null)
               {
                  assembly.SalesLine.Properties["BOMId"] = bomId;
                  assembly.SalesLine.Properties["RouteId"] = routeId;
               }
            }
            catch (Exception e) when (!throwOnError)
            {
               // Logs the failure and goes on with the next assembly. Whatever was already saved
               // for this assembly stays in AX.
               Log.WriteException(e, $"Could not create the BOM or route of {assembly.ItemId}.");
            }
         }
      }

      private void CreateHeader(MSAxConfigurableType type, string idField, string id, AxAssembly assembly, bool approve)
      {
         MSAxEntity header = AxProxiesManager.GetDefaultEntityInstance(_context, type);
         header.Properties[idField] = id;
         header.Properties["ItemId"] = assembly.ItemId;
         header.Properties["Name"] = assembly.Name;
         // Approved is written either way, but ApprovedBy, the context's worker id, is set only
         // when approving.
         header.Properties["Approved"] = approve;
         if (approve) header.Properties["ApprovedBy"] = _context.HcmWorkerId;
         AxUtility.SaveEntity(_context, header);
      }
   }
}
