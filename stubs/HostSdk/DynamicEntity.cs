// Stand-in for the maker's dynamic service proxy: entities whose properties are named at run
// time, with a state per property that tells what changed since the entity was read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
   public enum DynamicPropertyState { Unchanged, Modified, New }

   public class DynamicEntityType
   {
      public DynamicEntityType(string name) { Name = name; }
      public string Name { get; }
   }

   public class DynamicProperty
   {
      internal DynamicProperty(string name, object value, DynamicPropertyState state) { Name = name; Value = value; State = state; }
      public string Name { get; }
      public object Value { get; internal set; }
      public DynamicPropertyState State { get; set; }
      public IList DynamicValueList => Value as IList;
   }

   /// <summary>
   /// Setting a value marks the property Modified, or New when it did not exist. Setting
   /// "NameSpecified" to true marks the property Name New, so that it is sent as a new value.
   /// </summary>
   public class DynamicPropertyCollection : IEnumerable<DynamicProperty>
   {
      private readonly List<DynamicProperty> _properties = new List<DynamicProperty>();

      public object this[string name]
      {
         get => GetProperty(name)?.Value;
         set
         {
            DynamicProperty p = GetProperty(name);
            if (p == null)
               _properties.Add(new DynamicProperty(name, value, DynamicPropertyState.New));
            else if (!Equals(p.Value, value))
            {
               p.Value = value;
               if (p.State == DynamicPropertyState.Unchanged) p.State = DynamicPropertyState.Modified;
            }

            if (name.EndsWith("Specified") && Equals(value, true) && GetProperty(name.Substring(0, name.Length - 9)) is DynamicProperty specified)
               specified.State = DynamicPropertyState.New;
         }
      }

      public bool Contains(string name) => GetProperty(name) != null;
      public DynamicProperty GetProperty(string name) => _properties.FirstOrDefault(p => p.Name == name);
      internal void Load(string name, object value) => _properties.Add(new DynamicProperty(name, value, DynamicPropertyState.Unchanged));
      public IEnumerator<DynamicProperty> GetEnumerator() => _properties.GetEnumerator();
      IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
   }

   public class DynamicEntity
   {
      public DynamicEntity(DynamicEntityType concreteType) { ConcreteType = concreteType; }

      public DynamicEntityType ConcreteType { get; }
      public DynamicPropertyCollection Properties { get; } = new DynamicPropertyCollection();
      public DynamicProperty this[string name] => Properties.GetProperty(name);
      public DynamicProperty GetProperty(string name) => Properties.GetProperty(name);
      public object GetValue(string name) => Properties[name];

      public void SetValue(string name, object value, bool createIfMissing)
      {
         if (createIfMissing || Properties.Contains(name)) Properties[name] = value;
      }

      public void MakeValueEmptyInstance(string name) => Properties[name] = new List<DynamicEntity>();
      public List<DynamicEntity> GetDynamicValueList(string name) => Properties[name] as List<DynamicEntity>;

      /// <summary>The entity that holds a nested object read from JSON.</summary>
      protected virtual DynamicEntity CreateNested() => new DynamicEntity(null);

      /// <summary>Reads the properties as unchanged: integers as int, other numbers as decimal, arrays of objects as lists of entities.</summary>
      public void Load(JObject json)
      {
         foreach (JProperty p in json.Properties()) Properties.Load(p.Name, FromJson(p.Value));
      }

      private object FromJson(JToken token)
      {
         switch (token.Type)
         {
            case JTokenType.Object:
               DynamicEntity nested = CreateNested();
               nested.Load((JObject)token);
               return nested;
            case JTokenType.Array:
               return token.Select(FromJson).OfType<DynamicEntity>().ToList();
            case JTokenType.Integer:
               long l = token.Value<long>();
               return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
            case JTokenType.Float:
               return token.Value<decimal>();
            case JTokenType.Null:
            case JTokenType.Undefined:
               return null;
            default:
               return ((JValue)token).Value;
         }
      }

      /// <summary>The properties that pass the filter, nested entities and lists included whole.</summary>
      public JObject ToJson(Func<DynamicProperty, bool> filter)
      {
         var json = new JObject();
         foreach (DynamicProperty p in Properties.Where(filter)) json[p.Name] = ToJson(p.Value, filter);
         return json;
      }

      private static JToken ToJson(object value, Func<DynamicProperty, bool> filter)
      {
         if (value is DynamicEntity entity) return entity.ToJson(filter);
         if (value is IEnumerable<DynamicEntity> list) return new JArray(list.Select(e => e.ToJson(filter)));
         return value == null ? JValue.CreateNull() : JToken.FromObject(value);
      }
   }

   public static class DynamicEntityExtensions
   {
      public static void SetAction(this IEnumerable<DynamicEntity> entities, string action)
      {
         foreach (DynamicEntity e in entities) e.SetValue("action", action, true);
      }
   }

   /// <summary>An item lent from a limited pool; disposing it gives it back.</summary>
   public sealed class LimitedPoolItem<T> : IDisposable
   {
      public void Dispose() { }
   }
}
