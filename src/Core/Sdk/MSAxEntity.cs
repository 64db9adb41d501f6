using System.Collections.Generic;
using System.Linq;
using Renlerio.Core.Utility;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MPC.Utilities.DynamicServiceProxy;

namespace Renlerio.MSAx.Core.Sdk
{
   /// <summary>Where an AX entity type lives: its entity set, its key fields and the fields that select it by parent.</summary>
   public class MSAxEntityType : DynamicEntityType
   {
      public MSAxEntityType(MSAxConfigurableType type, string entitySet, bool companySpecific, string[] keys, string[] filterFields = null)
         : base(type.ToString())
      {
         Type = type;
         EntitySet = entitySet;
         CompanySpecific = companySpecific;
         Keys = keys;
         FilterFields = filterFields ?? keys;
      }

      public MSAxConfigurableType Type { get; }
      public string EntitySet { get; }
      public bool CompanySpecific { get; }
      public string[] Keys { get; }
      public string[] FilterFields { get; }
   }

   public class MSAxEntity : DynamicEntity
   {
      private bool _markedForDelete;

      public MSAxEntity(MSAxEntityType type, bool isNew) : base(type)
      {
         IsNew = isNew;
      }

      public MSAxEntityType EntityType => (MSAxEntityType)ConcreteType;
      public MSAxConfigurableType ObjectType => EntityType?.Type ?? MSAxConfigurableType.None;

      /// <summary>Created here and not yet in AX.</summary>
      public bool IsNew { get; internal set; }

      /// <summary>Set directly, or by an AIF "delete" action.</summary>
      public bool MarkedForDelete
      {
         get => _markedForDelete || "delete".AreEqual(GetValue("action") as string);
         set => _markedForDelete = value;
      }

      public bool IsSaveContextTarget { get; set; }

      public List<MSAxEntity> GetMSAxDynamicValueList(string name) => GetDynamicValueList(name)?.Cast<MSAxEntity>().ToList();

      public void SetMSAxDynamicValueList(string name, IEnumerable<MSAxEntity> entities) =>
         Properties[name] = entities.Cast<DynamicEntity>().ToList();

      protected override DynamicEntity CreateNested() => new MSAxEntity(null, false);
   }

   /// <summary>The pooled proxy of the configuration service.</summary>
   public class AxRenlerioConfigurationServiceProxy { }
}
