using System.Collections.Generic;
using System.Linq;
using Renlerio.Core.Utility;
using Renlerio.MPC.Common.Integration;
using Renlerio.MSAx.Core.Sdk;

namespace Renlerio.MSAx.Core.Entities
{
   /// <summary>
   /// A configuration line item as AX sees it: each item is a sales line, nested beneath the item
   /// that holds it; the parts of an assembly item are its BOM components instead.
   /// </summary>
   public class AxConfiguration
   {
      public AxConfiguration(IDynamicServiceContext context, ConfigLine configLine)
      {
         ConfigLineNo = configLine.Id + 1;
         Add(configLine.Items, null);
      }

      /// <summary>The Exp_linenumber of the configuration's sales lines: its line item id plus one.</summary>
      public int ConfigLineNo { get; }
      public List<string> Items { get; } = new List<string>();
      public List<AxSalesLine> SalesLines { get; } = new List<AxSalesLine>();
      public List<AxAssembly> Assemblies { get; } = new List<AxAssembly>();

      private void Add(IEnumerable<ConfigItem> items, string parentLineNum)
      {
         int position = 0;
         foreach (ConfigItem item in items)
         {
            string nestedLineNum = (parentLineNum == null ? "" : parentLineNum + ".") + ++position;
            Items.Add(item.Id);
            SalesLines.Add(new AxSalesLine(item, ConfigLineNo, nestedLineNum));
            if (item.IsAssembly)
            {
               Assemblies.Add(new AxAssembly(item, ConfigLineNo.ToString()));
               Items.AddRange(Components(item).Select(c => c.Id));
            }
            else
            {
               Add(item.Items, nestedLineNum);
            }
         }
      }

      private static IEnumerable<ConfigItem> Components(ConfigItem item) => item.Items.Concat(item.Items.SelectMany(Components));

      /// <summary>Gives each assembly its sales line: the one made from its item, else the document's line of the same record id.</summary>
      public void ApplySalesLinesToAssemblies(IDynamicServiceContext context)
      {
         foreach (AxAssembly assembly in Assemblies)
         {
            assembly.SalesLine = SalesLines.FirstOrDefault(l => l.Rid == assembly.Rid)?.NewLine
               ?? context.ExistingLines?.FirstOrDefault(l => (int?)l.Properties["Exp_linenumber"] == ConfigLineNo && (l.Properties["Exp_recordid"] as string).AreEqual(assembly.Rid));
         }
      }
   }

   public class AxSalesLine
   {
      public AxSalesLine(ConfigItem item, int configLineNo, string nestedLineNum)
      {
         ItemId = item.Id;
         Name = item.Name;
         Quantity = item.Quantity;
         Price = item.Price;
         Rid = item.RecordId;
         ConfigLineNo = configLineNo;
         NestedLineNum = nestedLineNum;
      }

      public string ItemId { get; }
      public string Name { get; }
      public decimal Quantity { get; }
      public decimal Price { get; }
      public string Rid { get; }
      public int ConfigLineNo { get; }
      public string NestedLineNum { get; }

      /// <summary>The document line that holds this sales line, new or reused.</summary>
      public MSAxEntity NewLine { get; set; }
   }

   public class AxAssembly
   {
      public AxAssembly(ConfigItem item, string configLineNo)
      {
         ItemId = item.Id;
         Name = item.Name;
         Rid = item.RecordId;
         ConfigLineNo = configLineNo;
         Components = item.Items;
      }

      public string ItemId { get; }
      public string Name { get; }
      public string Rid { get; }
      public string ConfigLineNo { get; }
      public List<ConfigItem> Components { get; }
      public MSAxEntity SalesLine { get; set; }
   }
}
