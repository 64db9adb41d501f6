/*
 * Finds a series' outbound property mappings for the MSAX target, filtered by usage type, and
 * copies mapped values onto a dynamic entity's properties by name.
 */
using System.Collections.Generic;
using System.Linq;
using Renlerio.Core.Utility;
using Renlerio.Core.Utility.Collections;
using Renlerio.MPC.Common.Integration.PropertyMappings;
using Renlerio.MPC.Common.Integration.PropertyMappings.Objects;
using Renlerio.MPC.Utilities.DynamicServiceProxy;

namespace Renlerio.MSAx.Core
{
   /// <summary>The host's outbound property mappings of a series, for AX documents.</summary>
   public class AxMappedPropertyRegistry
   {
      public AxMappedPropertyRegistry(string seriesId)
      {
         SeriesId = seriesId;
      }

      public string SeriesId { get; }

      /// <summary>
      /// A non-null seriesId argument overrides the registry's own SeriesId. A null usageType
      /// matches only mappings whose UsageType compares equal to the empty string.
      /// </summary>
      public List<MappedOutboundProp> EnumProperties(string seriesId, string entityType, string usageType) =>
         new EntityMappings(seriesId ?? SeriesId, entityType, "MSAX", MappingKind.None, MappingDirectionFlags.Outbound)
            .OutboundProperties.Where(p => p.UsageType.AreEqual(usageType ?? string.Empty)).ToList();

      /// <summary>Writes the mapped values onto the entity's properties of the same names.</summary>
      public static void SetDynamicMappedProperties(DynamicEntity entity, CaseInsensitiveDictionary<string> properties)
      {
         // Each key sets the property of that name, overwriting any value the entity already
         // holds.
         foreach (KeyValuePair<string, string> property in properties) entity.Properties[property.Key] = property.Value;
      }
   }
}
