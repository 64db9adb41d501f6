// Stand-in for the host's (the product configurator's) web-integrator contracts.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using Renlerio.Common;
using Renlerio.Common.Messaging;
using Renlerio.MPC.Common;
using Renlerio.MPC.Common.Integration.Query;

namespace Renlerio.MPC.Common.Integration
{
   public enum WebIntegratorFeature { Extensions }
   public enum SaveType { Standard = 0, Preview, ConfigurationOnly, Save20, Save10A, Order, SaveConfigurationOnly }
   public enum UserAccess { Full, ReadOnly }
   public enum ModelChangeBehavior { Prompt, Accept, Reject }

   public interface IWebIntegratorConnect { }
   public interface IWebIntegratorBroker { }

   public interface IWebIntegratorQuery
   {
      SimpleQueryResponse ExecuteQuery(string query);
      SimpleQueryResponse ExecuteQuery(SimpleQuery query);
   }

   public interface IWebIntegratorConfigPicker
   {
      string KeyColumnName { get; }
      IEnumerable<string> GetConfigurableEntities();
      string GetDefaultConfigPickerXml();
      SimpleQueryResponse RetrieveConfigurableEntityRows(SimpleQuery query);
      string GetConfigurationXml(string key);
      void OnImportConfiguration(ref string configurationXml);
   }

   /// <summary>The host's message channels: phases, steps and messages go to whoever listens.</summary>
   public class MessageChannels
   {
      public event EventHandler<MessageSentEventArgs> MessageSent;

      public void Send(MessageType type, Func<string> message, int diagnosticLevel) =>
         MessageSent?.Invoke(this, new MessageSentEventArgs(type, message, diagnosticLevel));

      public void ClientPhase(Func<string> message) => Send(MessageType.Phase, message, 0);
      public void ClientStep(Func<string> message) => Send(MessageType.Step, message, 0);
   }

   public class WebIntegratorExecutionContext
   {
      public object Extension { get; set; }
      public MessageChannels MessageChannels { get; } = new MessageChannels();
   }

   public class WebIntegratorExtensionBase { }

   public class WebIntegratorContext
   {
      private readonly List<TypedSecurableId> _securables = new List<TypedSecurableId>();
      public string UserId { get; set; }
      public string XmlContext { get; set; }
      public UserAccess UserAccess { get; set; }
      public LicenseInfo License { get; set; }
      public string Constraints { get; set; }
      public ModelChangeBehavior? OverrideModelChangeBehavior { get; set; }
      public WebIntegratorFunctionBuilder CustomFunctionBuilder { get; set; }
      public IEnumerable<TypedSecurableId> Securables => _securables;
      public void AddSecurable(TypedSecurableId securable) => _securables.Add(securable);
   }

   public class LoadParameters
   {
      public IWebIntegratorConnect ConnectParameters { get; set; }
      public bool PerformAcquireContext { get; set; }
   }

   public class LoadResult
   {
      public bool Succeeded { get; protected set; }
      public WebIntegratorContext Context { get; protected set; }
      public static LoadResult Failure(WebIntegratorContext context) => new LoadResult { Context = context };
   }

   public class FullXmlLoadResult : LoadResult
   {
      public string ConfigurationXml { get; private set; }
      public static FullXmlLoadResult Success(WebIntegratorContext context, string xml) =>
         new FullXmlLoadResult { Succeeded = true, Context = context, ConfigurationXml = xml };
   }

   public class SaveContext
   {
      public int LineItemId { get; set; }
      public SaveType SaveType { get; set; }
      public string SeriesId { get; set; }
   }

   public class SaveParameters
   {
      public IWebIntegratorConnect ConnectParameters { get; set; }
      public string ConfigurationXml { get; set; }
      public SaveContext SaveContext { get; set; }
   }

   public class SaveResult
   {
      public bool Succeeded { get; private set; }
      public int LineItemId { get; private set; }
      public string ConfigurationXml { get; private set; }
      public string Message { get; private set; }
      public static SaveResult Failure => new SaveResult();
      public static SaveResult Success(int lineItemId, string xml, string message) =>
         new SaveResult { Succeeded = true, LineItemId = lineItemId, ConfigurationXml = xml, Message = message };
   }

   /// <summary>What the host calls on an integrator.</summary>
   public abstract class WebIntegratorBase : IDisposable
   {
      private readonly HashSet<WebIntegratorFeature> _features = new HashSet<WebIntegratorFeature>();

      protected WebIntegratorBase(WebIntegratorExecutionContext executionContext)
      {
         ExecContext = executionContext;
      }

      public WebIntegratorExecutionContext ExecContext { get; }
      protected void RegisterFeature(WebIntegratorFeature feature) => _features.Add(feature);

      public abstract string IntegrationSystem { get; }
      public abstract WebIntegratorExtensionBase Extension { get; }
      public abstract object this[string key] { get; }
      public abstract bool Connect(IWebIntegratorConnect connectParameters);
      public abstract LoadResult Load(LoadParameters parameters);
      public abstract SaveResult Save(SaveParameters parameters);
      public abstract WebIntegratorContext AcquireContext();
      public abstract string LoadConfiguration();
      public abstract bool SaveConfiguration(string xmlConfiguration, SaveContext saveContext);
      public abstract void Dispose();
   }

   /// <summary>
   /// The stand-in's configuration XML: &lt;configuration&gt; holds one &lt;hostheader&gt; and
   /// &lt;lineitem id=".." draft=".."&gt; elements; a line item holds &lt;item&gt; elements with id, name,
   /// qty, price, rid and assembly attributes, nested for the parts of an item.
   /// </summary>
   public class ConfigEntity
   {
      public ConfigEntity(string xml, bool loadLineItems)
      {
         Lines = loadLineItems
            ? XDocument.Parse(xml).Root.Elements("lineitem").Select(e => new ConfigLine(e)).ToList()
            : new List<ConfigLine>();
      }

      public List<ConfigLine> Lines { get; }
      public ConfigLine this[int lineItemId] => Lines.FirstOrDefault(l => l.Id == lineItemId);
   }

   public class ConfigLine
   {
      internal ConfigLine(XElement e)
      {
         Id = (int)e.Attribute("id");
         IsDraft = (bool?)e.Attribute("draft") ?? false;
         Items = e.Elements("item").Select(i => new ConfigItem(i)).ToList();
      }

      public int Id { get; }
      public bool IsDraft { get; }
      public List<ConfigItem> Items { get; }
   }

   public class ConfigItem
   {
      internal ConfigItem(XElement e)
      {
         Id = (string)e.Attribute("id");
         Name = (string)e.Attribute("name");
         Quantity = (decimal?)e.Attribute("qty") ?? 1m;
         Price = (decimal?)e.Attribute("price") ?? 0m;
         RecordId = (string)e.Attribute("rid");
         IsAssembly = (bool?)e.Attribute("assembly") ?? false;
         Items = e.Elements("item").Select(i => new ConfigItem(i)).ToList();
      }

      public string Id { get; }
      public string Name { get; }
      public decimal Quantity { get; }
      public decimal Price { get; }
      public string RecordId { get; }
      public bool IsAssembly { get; }
      public List<ConfigItem> Items { get; }
   }
}

namespace Renlerio.MPC.Common.Integration.Query
{
   public enum SortDirection { Ascending, Descending }

   public class Column
   {
      public Column(string name) { Name = name; }
      public string Name { get; }
   }

   public class Condition
   {
      public Condition(string attributeName, params object[] values) { AttributeName = attributeName; Values = values; }
      public string AttributeName { get; }
      public IEnumerable<object> Values { get; }
   }

   public class Filter
   {
      public List<Condition> Conditions { get; } = new List<Condition>();
      public List<Filter> Filters { get; } = new List<Filter>();
      public bool HasConditions => Conditions.Count > 0;
      public bool HasFilters => Filters.Count > 0;
   }

   public class Sort
   {
      public Sort(string columnName, SortDirection direction) { ColumnName = columnName; Direction = direction; }
      public string ColumnName { get; }
      public SortDirection Direction { get; }
   }

   public class SimpleQuery
   {
      public SimpleQuery(string source, IEnumerable<Column> columns, Filter criteria, IEnumerable<Sort> sort, int page, int recordsPerPage, object pagingToken)
      {
         Source = source; Columns = columns; Criteria = criteria; Sort = sort ?? new Sort[0];
         Page = page; RecordsPerPage = recordsPerPage; PagingToken = pagingToken;
      }

      public string Source { get; }
      public IEnumerable<Column> Columns { get; }
      public Filter Criteria { get; }
      public IEnumerable<Sort> Sort { get; }
      public bool HasSort => Sort.Any();
      public int Page { get; }
      public int RecordsPerPage { get; }
      public object PagingToken { get; }
   }

   public class SimpleQueryResponse
   {
      public bool MoreDataExists { get; set; }
      public object PagingToken { get; set; }
      public DataTable Data { get; set; }
   }
}
