// Stand-in for the host's property mappings. They load from the XML file that the appSetting
// "PropertyMappingsFile" names (relative to the program's folder):
// <propertyMappings><entity type=".." system="MSAX">
//   <inbound attribute="AxField" prop="contextName" default=".."/>
//   <outbound prop="AxField" source="hostheader.Name" usage="" series="" missing="UseDefaultValue" default=".."/>
//   <relationship type="Customer"><inbound .../></relationship>
// </entity></propertyMappings>
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Renlerio.MPC.Common.Integration.PropertyMappings.Objects;

namespace Renlerio.MPC.Common.Integration.PropertyMappings
{
   public enum MappingKind { None }

   [Flags]
   public enum MappingDirectionFlags { None = 0, Inbound = 1, Outbound = 2 }

   public class EntityMappings
   {
      public EntityMappings(string seriesId, string entityType, string system, MappingKind kind, MappingDirectionFlags direction)
      {
         XElement entity = Load()?.Elements("entity").FirstOrDefault(e =>
            string.Equals((string)e.Attribute("type"), entityType, StringComparison.OrdinalIgnoreCase) &&
            string.Equals((string)e.Attribute("system") ?? system, system, StringComparison.OrdinalIgnoreCase));
         if (entity == null) return;

         if (direction.HasFlag(MappingDirectionFlags.Inbound))
         {
            InboundProperties.AddRange(entity.Elements("inbound").Select(e => new MappedInboundProp(e)));
            InboundRelationships.AddRange(entity.Elements("relationship").Select(e => new MappedRelationship(e)));
         }

         if (direction.HasFlag(MappingDirectionFlags.Outbound))
         {
            OutboundProperties.AddRange(entity.Elements("outbound").Select(e => new MappedOutboundProp(e))
               .Where(p => string.IsNullOrEmpty(p.SeriesId) || string.Equals(p.SeriesId, seriesId, StringComparison.OrdinalIgnoreCase)));
         }
      }

      public InboundPropertyCollection InboundProperties { get; } = new InboundPropertyCollection();
      public List<MappedRelationship> InboundRelationships { get; } = new List<MappedRelationship>();
      public List<MappedOutboundProp> OutboundProperties { get; } = new List<MappedOutboundProp>();
      public bool HasInbound => InboundProperties.Count > 0;
      public bool HasInboundRelationships => InboundRelationships.Count > 0;

      private static XElement Load()
      {
         string file = ConfigurationManager.AppSettings["PropertyMappingsFile"];
         if (string.IsNullOrEmpty(file)) return null;
         return XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file)).Root;
      }
   }
}

namespace Renlerio.MPC.Common.Integration.PropertyMappings.Objects
{
   public enum MissingBehavior { None, UseDefaultValue, ReturnError, Skip }

   public class MappedInboundProp
   {
      internal MappedInboundProp(XElement e)
      {
         AttributeName = (string)e.Attribute("attribute");
         PropID = (string)e.Attribute("prop");
         DefaultValue = (string)e.Attribute("default");
      }

      public string AttributeName { get; }
      public string PropID { get; }
      public string DefaultValue { get; }
   }

   public class InboundPropertyCollection : List<MappedInboundProp> { }

   public class MappedRelationship
   {
      internal MappedRelationship(XElement e)
      {
         EntityType = (string)e.Attribute("type");
         InboundProperties.AddRange(e.Elements("inbound").Select(i => new MappedInboundProp(i)));
      }

      public string EntityType { get; }
      public InboundPropertyCollection InboundProperties { get; } = new InboundPropertyCollection();
      public bool HasProperties => InboundProperties.Count > 0;
   }

   public class MappedOutboundProp
   {
      internal MappedOutboundProp(XElement e)
      {
         PropID = (string)e.Attribute("prop");
         SourcePropID = (string)e.Attribute("source");
         UsageType = (string)e.Attribute("usage") ?? string.Empty;
         SeriesId = (string)e.Attribute("series");
         DefaultValue = (string)e.Attribute("default");
         Enum.TryParse((string)e.Attribute("missing"), out MissingBehavior missing);
         MissingBehavior = missing;
      }

      public string PropID { get; }
      public string SourcePropID { get; }
      public string UsageType { get; }
      public string SeriesId { get; }
      public string DefaultValue { get; }
      public MissingBehavior MissingBehavior { get; }

      /// <summary>The AX field that the mapping writes, and the element under hostheader it reads.</summary>
      public string GetUsedPropId() => PropID;
   }
}
