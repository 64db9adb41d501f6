/*
 * Connects the configurator host to an AX back end of version AX2009, AX2012 or AX7. It handles
 * connection setup, loading and saving configuration XML, building the context XML, creating BOMs
 * and routes, and a config picker that pages sales headers over OData. Almost every public entry
 * point goes through initState, which builds one DynamicServiceContext per instance, picks a data
 * bridge for the version and resolves the current user, roles and HcmWorker; later calls reuse
 * that context. Connect has to run before the first initState for its parameters to count. The
 * caches for entity, user and worker are filled lazily and nothing in this class clears them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Xml;
using Renlerio.Common;
using Renlerio.Common.Configurator;
using Renlerio.Common.Diagnostics;
using Renlerio.Common.Messaging;
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration;

using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MPC.Common.Integration.MSAx.Configuration;
using Renlerio.MPC.Common.Integration.MSAx.Service.DataContracts;

using Renlerio.MPC.Common.Integration.Query;
using Renlerio.MPC.Common.Integration.PropertyMappings;
using Renlerio.MPC.Common.Integration.PropertyMappings.Objects;
using Renlerio.MPC.Common.Network.WebClients;
using Renlerio.MPC.Common.Network.WebClients.Authentication;
using Renlerio.MPC.Common.Network.WebClients.OData;
using Renlerio.MPC.Common.StateManagement;
using Renlerio.MPC.Utilities.DynamicServiceProxy;
using Renlerio.Core.Network.Security;
using Renlerio.Core.Utility;
using Renlerio.Core.Utility.Xml;

using Renlerio.MSAx.Core;
using Renlerio.MSAx.Core.Sdk;
using Renlerio.MSAx.Core.Sdk.Ax7;
using Renlerio.MSAx.Core.Workers;

using Microsoft.IdentityModel.Tokens;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Polly;

#pragma warning disable CS1591

namespace Renlerio.MSAx.Web.Integrator
{
   /// <summary>
   /// Implements the integrator contract plus the query and config-picker interfaces. Once a
   /// DynamicServiceContext exists, one instance keeps it for its whole life, so a new connection
   /// target needs a new instance.
   /// </summary>
   public class MSAxIntegrator : AXWebIntegratorBase, IWebIntegratorQuery, IWebIntegratorConfigPicker
   {
      /// <summary>
      /// Stays null until initState succeeds. CompanySettings, EntityIdentifier and AxIdentifier
      /// read through it without a null check, so they throw if used before initialization.
      /// </summary>
      private Core.DynamicServiceContext _dynamicServiceContext;

      /// <summary>
      /// initState returns at once whenever this is non-null. A context assigned through the setter
      /// therefore skips all initialization, including the user and HcmWorker lookup.
      /// </summary>
      internal Core.DynamicServiceContext DynamicServiceContext
      {
         get => _dynamicServiceContext;
         set => _dynamicServiceContext = value;
      }

      internal MPC.Common.Integration.MSAx.Configuration.IAxCompanySettings CompanySettings => _dynamicServiceContext.CompanySettings;
      public Core.Entities.AxEntityIdentifier EntityIdentifier => _dynamicServiceContext.EntityIdentifier;
      public MPC.Common.Integration.MSAx.AxIdentifier AxIdentifier => _dynamicServiceContext.AxIdentifier;

      /// <summary>
      /// Used only for the DiagTiming scopes; all other logging goes through the static Log.
      /// </summary>
      private readonly DiagLog _log;

      /// <summary>
      /// Cached personnel number. It is filled either from the SystemUser entity on AX7 or from the
      /// HcmWorker lookup, and once set it is never looked up again.
      /// </summary>
      private string _hcmWorkerId;
      /// <summary>
      /// Cached party id from getCurrentPersonId; it is reused for the instance's lifetime.
      /// </summary>
      private string _personId;
      /// <summary>
      /// Language read from the SystemUser entity the first time it is seen; a later user lookup
      /// does not overwrite it.
      /// </summary>
      private string _uiLanguageId;
      /// <summary>
      /// Names of OncePerRun messages already forwarded. It is cleared at the start of every
      /// LoadConfiguration and SaveConfiguration, so "once" means once per load or save.
      /// </summary>
      private readonly System.Collections.Generic.HashSet<string> _handleOnceMessagesHandled = new System.Collections.Generic.HashSet<string>();
      /// <summary>
      /// Matches the integration id in the default config picker XML below.
      /// </summary>
      public override string IntegrationSystem { get; } = "Microsoft Finance and Operations";

      /// <summary>
      /// Null only when the execution context was null at construction. Members that call into the
      /// extension then throw.
      /// </summary>
      private readonly Core.AxWebIntegratorExtensionBase _extension;
      /// <summary>
      /// The sales header loaded while building context XML. It is loaded once per instance and
      /// then passed to the customer lookup so the header is not fetched twice.
      /// </summary>
      private MSAxEntity _currentEntity;
      /// <summary>
      /// Set by queryCurrentUserInfo. It stays null on AX2009 or when no SystemUser matches, and
      /// AcquireContext then adds no user, company or role securables.
      /// </summary>
      private Core.AxWhoAmI _whoAmI;
      /// <summary>
      /// Replaced on every AcquireContext call.
      /// </summary>
      private WebIntegratorContext _context;
      /// <summary>
      /// Only the AX7 path assigns this, so Dispose releases a bridge only for AX7.
      /// </summary>
      private Core.AxDataBridge _axDataBridge;
      #region ConfigPicker Constants
      
      /// <summary>
      /// Texts sent to the client as phases and steps through the message channels during load and
      /// save.
      /// </summary>
      internal const string PHASE_CONNECT = "Establishing Microsoft AX Connection.";
      internal const string STEP_CONNECTING = "Connecting to Microsoft AX.";
      internal const string STEP_CONNECTED = "Connected to Microsoft AX.";
      internal const string STEP_CONNECT_FAILED = "Failed to connect to Microsoft AX.";
      
      internal const string PHASE_LOAD = "Loading the Configuration.";
      internal const string STEP_LOADING = "Loading configuration data from AX.";
      internal const string STEP_LOADED = "Loaded configuration data";
      
      internal const string PHASE_SAVE = "Saving the Configuration.";
      internal const string STEP_RETRIEVING_MAPPED_PROPS = "Retrieving mapped properties.";
      internal const string STEP_RETRIEVED_MAPPED_PROPS = "Retrieved mapped properties";
      
      internal const string STEP_RESOLVING_RIDS = "Retrieving RecordIDs from AX for RIDMap";
      internal const string STEP_RESOLVED_RIDS = "Retrieved RecordIDs from AX for RIDMap";
      
      internal const string STEP_REMOVING_DUPLICATES = "Removing duplicate records from AX.";      
      internal const string STEP_REMOVED_DUPLICATES = "Removed duplicate records from AX.";

      /// <summary>
      /// Contains a {0} placeholder for a record count and must be passed through string formatting
      /// before it is sent.
      /// </summary>
      internal const string STEP_SAVING_DETAILS = "Committing {0} detail records to AX.";
      internal const string STEP_SAVED_DETAILS = "Committed detail records to AX.";
      internal const string STEP_SAVED = "Save operation complete.";

      /// <summary>
      /// Name of the extra column that carries each picker row's import key; KeyColumnName exposes
      /// it.
      /// </summary>
      private const string Key = "key";
      #endregion
      /// <summary>
      /// The extension comes from the execution context only when it derives from
      /// AxWebIntegratorExtensionBase; any other extension type is replaced by a default instance.
      /// </summary>
      public MSAxIntegrator(WebIntegratorExecutionContext executionContext)
         : base(executionContext)
      {
         // Record Configurator's support of AXtensions
         RegisterFeature(WebIntegratorFeature.Extensions);

         _log = new DiagLog();

         if (ExecContext != null)
         {
            _extension = ExecContext.Extension as Core.AxWebIntegratorExtensionBase ?? new Core.AxWebIntegratorExtensionBase();
         }
      }

      #region IWebIntegratorQuery methods
      /// <summary>
      /// Upper bound used when a raw query string is wrapped into a SimpleQuery.
      /// </summary>
      public int QueryResultLimit => 5000;

      /// <summary>
      /// Wraps the raw text in a SimpleQuery with no columns and QueryResultLimit, then delegates
      /// to the SimpleQuery overload.
      /// </summary>
      public SimpleQueryResponse ExecuteQuery(string query)
      {
         IEnumerable<Column> columns = new List<Column>();
         SimpleQuery q = new SimpleQuery(query, columns, null, null, 1, QueryResultLimit, null);
         return ExecuteQuery(q);
      }

      /// <summary>
      /// A null query or an empty Source raises inside the try. It is logged and turns into a null
      /// return rather than an exception.
      /// </summary>
      public SimpleQueryResponse ExecuteQuery(SimpleQuery query)
      {
         SimpleQueryResponse retVal = new SimpleQueryResponse();

         LimitedPoolItem<AxRenlerioConfigurationServiceProxy> poolItem = null;
         try
         {
            // Required params
            if (string.IsNullOrEmpty(query?.Source)) throw new ArgumentNullException(nameof(query.Source), "Query cannot be NULL or EMPTY.");
         }
         catch (Exception e)
         {
            Log.WriteException(e, "There was an error attempting to execute the SimpleQuery.");
            retVal = null;
         }
         finally
         {
            poolItem?.Dispose();
         }

         return retVal;
      }
      #endregion

      #region IWebIntegratorConfigPicker methods
      /// <summary>
      /// Expects a key of the form "id:type", as written by populateRows. It loads the
      /// ExpConfiguration entity and returns its ConfigXml, or an empty string when no such entity
      /// exists.
      /// </summary>
      public string GetConfigurationXml(string key)
      {
         // For "SO-001:SalesOrder", keys[0] is "SO-001" and keys[1] is "SalesOrder"; any parts
         // after the second are ignored.
         string[] keys = key.Split(':');

         if (keys.Length < 2) throw new Exception($"Invalid config import key: {key}");

         // Called for its side effect of running initState, which throws if the connection cannot
         // be set up, so DynamicServiceContext is ready for the lookup below.
         AcquireContext();
         
         MSAxEntity config = AxProxiesManager.GetEntity(DynamicServiceContext, MSAxConfigurableType.ExpConfiguration, keys[0], keys[1]);

         if (config != null)
         {
            string configXml = config["ConfigXml"].Value as string;

            // Stored XML may be compressed and base64 encoded. Plain XML is returned unchanged,
            // while base64 text is decompressed into configXml in place.
            if (AxUtility.IsBase64(configXml))
            {
               CompressionUtil.DecompressFromBase64(configXml, out configXml);
            }
            
            return configXml;
         }
         
         return string.Empty;
      }

      /// <summary>
      /// Hands the imported XML to the extension by reference, so the extension can rewrite it
      /// before the import uses it.
      /// </summary>
      public void OnImportConfiguration(ref string configurationXml)
      {
         _extension.OnImportConfiguration(ref configurationXml);
      }

      #region Unsupported IWebIntegratorQueryMethods
      public string KeyColumnName => Key;

      /// <summary>
      /// Builds an all-string DataTable with one column per requested column plus the key column,
      /// and fills it through populateRows. Any failure is logged and returns null instead of a
      /// response.
      /// </summary>
      public SimpleQueryResponse RetrieveConfigurableEntityRows(SimpleQuery query)
      {
         try
         {
            AcquireContext();
            // This is not a true SQL implementation because MSAx only support OData Query - this converts the limited subset of the SQl query to OData

            SimpleQueryResponse retVal;
            DataTable tbl = new DataTable();

            // First add the intended query column mappings
            foreach (var clmn in query.Columns)
            {
               tbl.Columns.Add(new DataColumn(clmn.Name, typeof(string)));
            }

            // Added after the requested columns so every row carries the "number:type" key that
            // GetConfigurationXml later parses.
            tbl.Columns.Add(Key, typeof(string));

            (bool moreDataExists, object pagingToken) = populateRows(query, tbl, Key);

            retVal = new SimpleQueryResponse
            {
               MoreDataExists = moreDataExists,
               PagingToken = pagingToken,
               Data = tbl
            };

            return retVal;
         }
         catch (Exception e)
         {
            Log.WriteException(e, "Error retrieving configurable entity rows");
         }

         return null;
      }
      #endregion

      /// <summary>
      /// Returns one page of sales headers that have a saved configuration. The paging token maps a
      /// page number to the number of source records to skip. For example, with 25 rows per page,
      /// page 1 might consume source records up to position 37 to find 25 configured headers, which
      /// stores {2: 37}. Page 2 then asks the source with $skip=37.
      /// </summary>
      private (bool MoreDataExists, object PagingToken) populateRows(SimpleQuery query, DataTable data, string keyColumnName)
      {
         string entityType = query.Source;

         // Starts true so the iterator's while loop runs at least once; the iterator clears it
         // when the server sends no next-page link.
         bool moreDataExists = true;

         // Any other token type, or no token, becomes null here. The iterator then falls back to
         // an estimated skip.
         Dictionary<int, int> pagingData = query.PagingToken as Dictionary<int, int>;

         // Source pages are twice the display page, for example 50 source records for a 25-row
         // page, because headers without a configuration are filtered out afterwards.
         int sourceRecordPageSize = query.RecordsPerPage * 2;

         // Requests go to the service root plus "/data/", with at most 5 running at once. The
         // bearer header is read through a delegate instead of being captured once.
         var client = new WebApiClient(
            new WebApiClientOptions(
               new Uri(DynamicServiceContext.AxIdentifier.GetRootWebServiceUrl() + "/data/")
               , null, 5) //<-- Specify a maximum number of concurrent executions
            , new BearerTokenAuthStrategy(() => DynamicServiceContext.UsedOAuthHeader));

         // The source position after each header read, since headers are read ahead in chunks.
         var sourcePositions = new Dictionary<ExpSalesHeader, int>();

         // Lazy pipeline: headers stream from enumerateExpSalesHeaders and are filtered by
         // configuration existence. Take below stops pulling one header after the page is full,
         // so source requests stop early too.
         IEnumerable<ExpSalesHeader> configExistence = queryConfigurationExistence(client, entityType
                                                                                   , enumerateExpSalesHeaders(), sourceRecordPageSize);

         // We start at the beginning on each call to enable MPC to reorder sorted data set in-memory before displaying the page.
         // The appropriate paging token (if paging is to occur!) can be tracked as the starting point for each call.
         foreach (ExpSalesHeader salesHeader in configExistence.Take(query.RecordsPerPage + 1))
         {
            // A header beyond the page only tells that more data exists.
            if (data.Rows.Count == query.RecordsPerPage)
            {
               moreDataExists = true;
               break;
            }

            // Columns that match none of the names below stay DBNull in the row.
            DataRow row = data.NewRow();

            foreach (var postQueryQuery in query.Columns)
            {
               // For entityType "SalesOrder" this matches "SalesOrderNumber", the column named in
               // the default picker XML.
               if (postQueryQuery.Name.Equals(entityType + "Number"))
               {
                  string salesOrderNumber = salesHeader.SalesNumber;
                  row[postQueryQuery.Name] = salesOrderNumber;
                  // The key has the form "number:entityType", for example "SO-001:SalesOrder".
                  // GetConfigurationXml splits it on ':' and treats part 0 as the configuration id
                  // and part 1 as the type.
                  row[keyColumnName] = salesOrderNumber + ":" + entityType; // GetConfigurationXml uses this to return saved config, so append the entity type to it
               }

               if (postQueryQuery.Name.Equals(entityType + "Name"))
               {
                  row[postQueryQuery.Name] = salesHeader.SalesName;
               }

               // Both customer column names read the same property, because ExpSalesHeader folds
               // the order and quotation JSON names into CustomerAccountNumber.
               if (postQueryQuery.Name.Equals("OrderingCustomerAccountNumber") ||
                   postQueryQuery.Name.Equals("RequestingCustomerAccountNumber"))
               {
                  row[postQueryQuery.Name] = salesHeader.CustomerAccountNumber;
               }
            }

            // Each added row overwrites the entry for the next page, so the entry left at the end
            // points just past the last row shown.
            data.Rows.Add(row);
            // The next page starts after the last header shown (the source is read ahead in
            // chunks, so the iterator's own count runs past it). No key is known to resume from,
            // because the OData query result gives none.
            (pagingData ??= new Dictionary<int, int>())[query.Page + 1] = sourcePositions[salesHeader];
         }

         // moreDataExists is captured by the local iterator and ends up false only if the source
         // was read to its last page during this call without a header beyond this page.
         return (moreDataExists, pagingData);

         // Local iterator that builds the OData URI from the requested columns, criteria and sort.
         // It follows server next-page links until they run out and records, per header, how
         // many source records have been consumed up to and including it.
         IEnumerable<ExpSalesHeader> enumerateExpSalesHeaders()
         {
            // For SalesOrder this addresses the "ExpSalesOrderHeaders" entity set, with $select
            // listing the requested column names.
            FluentUri salesQuoteHeaderUri = new FluentUri("Exp" + entityType + "Headers")
                                           .AddParameter("$select", string.Join(",", query.Columns.Select(c => c.Name)) ?? "");

            // Conditions take precedence over filters. With filters, each one becomes an or-group
            // in parentheses and the groups are joined with " and ".
            if (query.Criteria != null)
            {
               if (query.Criteria.HasConditions)
               {
                  string filter = toODataFilter(query.Criteria);
                  salesQuoteHeaderUri.AddParameter("$filter", filter);
               }
               else if (query.Criteria.HasFilters)
               {
                  string filter = string.Join(" and ", query.Criteria.Filters.Select(c => $"({toODataFilter(c)})"));
                  salesQuoteHeaderUri.AddParameter("$filter", filter);
               }
            }

            if (query.HasSort)
            {
               // For example, a descending sort on SalesOrderNumber yields "SalesOrderNumber
               // desc".
               string orderBy = string.Join(", ", query.Sort.Select(s => $"{s.ColumnName} {getOrderBy(s.Direction.ToString())}"));
               salesQuoteHeaderUri.AddParameter("$orderby", orderBy);
            }

            // Holds the source position: it seeds $skip and then counts every header received.
            int startOfNextPage = 0;  // Query starts at the beginning of the result.
            // With no stored position for this page, the whole token is dropped and the skip is
            // estimated. For page 3 with a source page size of 50, the skip is (3 - 1) * 50 = 100.
            if (!(pagingData?.TryGetValue(query.Page, out startOfNextPage) == true))
            {
               pagingData = null;
               startOfNextPage = (query.Page - 1) * sourceRecordPageSize;
            }

            // Page 1 with no stored position skips 0, so no $skip parameter is sent.
            if (startOfNextPage > 0)
               salesQuoteHeaderUri.AddParameter("$skip", startOfNextPage.ToString());

            // Each loop pass fetches one server page. Because the outer Take is lazy, the loop
            // stops being driven once enough headers have passed the filter.
            while (moreDataExists)
            {
               ExecutionPlan<EntitySetResponse<ExpSalesHeader>> ep =
                  new ExecutionPlan<EntitySetResponse<ExpSalesHeader>>(HttpMethod.Get, salesQuoteHeaderUri);
               // Asks the server to cap each response page at the source page size; how closely
               // the server keeps to it is up to the server.
               ep.Headers.Add(new ValueTuple<string, string>("Prefer", $"odata.maxpagesize={sourceRecordPageSize}"));

               // Execute the preceeding execution plan
               client.Execute(ep);
               // Waits synchronously for the request; a failed request surfaces here as an
               // exception out of the enumeration.
               EntitySetResponse<ExpSalesHeader> esrHeaders = ep.Completion.Result;

               // Prepare for next request
               if (esrHeaders.NextPage != null)
                  salesQuoteHeaderUri = new FluentUri(esrHeaders.NextPage.AbsoluteUri);
               else
                  moreDataExists = false;

               // Evaluate results
               foreach (var ExpHeader in esrHeaders.Values)
               {
                  // Counts every source header, configured or not, so the stored position reflects
                  // records actually consumed from the source.
                  startOfNextPage++;

                  // Keyed by instance: ExpSalesHeader does not override equality, so each
                  // deserialized object is its own key.
                  sourcePositions[ExpHeader] = startOfNextPage;

                  yield return ExpHeader;
               }
            }
         }
      }
      /// <summary>
      /// Filters headers to those with an ExpConfiguration of the given type in the current
      /// company. It checks them in $batch requests of up to 100 lookups and yields the surviving
      /// headers in source order.
      /// </summary>
      private IEnumerable<ExpSalesHeader> queryConfigurationExistence(WebApiClient client, string configurableType, IEnumerable<ExpSalesHeader> headers, int pageSize)
      {
         const int pageSizeMax = 100;
         // A requested size of 50 stays 50, while 250 becomes 100.
         if (pageSize > 100) pageSize = pageSizeMax; // Force pageSize subject to an upper limit

         // Each chunk pulls a full group of headers from the source before any lookup runs. This
         // is why source positions run ahead of the rows shown.
         foreach (var headerChunk in headers.Chunk(pageSize))
         {
            // Prepare a request for each header in chunk
            var executionPlans = headerChunk.Select(header => new { header, 
                                                                    fluentUri = new FluentUri($"ExpConfigurations" +
                                                                                 $"(dataAreaId='{DynamicServiceContext.AxIdentifier.Company.Name}', " +
                                                                                 $"ConfigId='{header.SalesNumber}', " +
                                                                                 $"ConfigType='{configurableType}')")
                                                                                 .AddParameter("$select", "ConfigId") })
               .Select(a => new { a.header,
                                  executionPlan = new ExecutionPlan<JObject>(HttpMethod.Get, a.fluentUri) })
               .Select(t =>
               {  //404 is not an error in this execution plan because it indicates that no configuration exists
                  System.Net.HttpStatusCode[] expectedHttpStatusCodes 
                     = new[] { System.Net.HttpStatusCode.OK, System.Net.HttpStatusCode.NotFound };

                  // Marks 404 as an expected result, so a missing configuration does not fault the
                  // batch.
                  t.executionPlan.ExpectedCodes = expectedHttpStatusCodes;
                  return new { t.header, t.executionPlan, expectedHttpStatusCodes };
               })
               .Select(a => new { a.header, a.executionPlan })
               .ToList();

            // Broker the batched query
            var mep = new MultipartExecutionPlan(new FluentUri("$batch"), Guid.NewGuid().ToString(), executionPlans.Select(e => e.executionPlan));
            client.Execute(mep);

            try
            {
               // Any failure of the batch as a whole is logged at diagnostic level 3 and rethrown,
               // which ends the enumeration.
               mep.Completion.Wait();
            }
            catch (Exception e)
            {
               Log.WriteDiagIf(3, () => $"Unable to query endpoint: {e.Message}");
               throw;
            }

            // For each request inspect the result to determine if configuration exists
            foreach (var ex in executionPlans)
            {
               var header = ex.header;
               var plan = ex.executionPlan;

               // Headers whose lookup produced no result are skipped; only the remaining ones are
               // yielded.
               if(plan.Completion.Result == null) continue; // This sales entity does not have a configuration in AXtensions
               
               yield return header;
            }
         }
      }
      #endregion
      /// <summary>
      /// The enum names "SalesOrder" and "SalesQuotation" are used as entity type names in URIs,
      /// keys and column prefixes.
      /// </summary>
      private string salesOrder => MSAxConfigurableType.SalesOrder.ToString();
      private string salesQuote => MSAxConfigurableType.SalesQuotation.ToString();

      public IEnumerable<string> GetConfigurableEntities()
      {
         return new[] { salesOrder, salesQuote };
      }

      /// <summary>
      /// Entity names and column names here must match what populateRows recognizes:
      /// "&lt;entity&gt;Number", "&lt;entity&gt;Name" and the two customer account columns. Columns
      /// with other names come back empty.
      /// </summary>
      public string GetDefaultConfigPickerXml()
      {
         return
@"<configPicker>
   <integration id=""Microsoft Finance and Operations"">
      <settings>
         <rowsPerPage>25</rowsPerPage>
         <showActiveFilter>true</showActiveFilter>
         <prefetchPageCount>5</prefetchPageCount>
      </settings>
      <entity name=""SalesOrder"" displayName=""Order"">
         <sortOrder>
            <column dir=""D"">SalesOrderNumber</column>
         </sortOrder>
         <columns>
            <column name=""SalesOrderNumber"" displayName=""Sales Order""/>
            <column name=""SalesOrderName"" displayName=""Customer Name""/>
            <column name=""OrderingCustomerAccountNumber"" displayName=""Customer Account""/>
         </columns>
      </entity>
      <entity name=""SalesQuotation"" displayName=""Quote"">
         <sortOrder>
            <column dir=""D"">SalesQuotationNumber</column>
         </sortOrder>
         <columns>
            <column name=""SalesQuotationNumber"" displayName=""Quotation""/>
            <column name=""SalesQuotationName"" displayName=""Quotation Name""/>
            <column name=""RequestingCustomerAccountNumber"" displayName=""Requesting Customer account""/>
         </columns>
      </entity>
   </integration>
</configPicker>";
      }
      #region User Retrieval methods
      /// <summary>
      /// Returns the cached party id if one exists. Otherwise it reads the PersonUser entity for
      /// the given user, and returns null when no entity is found.
      /// </summary>
      private string getCurrentPersonId(string sysUserId)
      {
         if (!string.IsNullOrEmpty(_personId))
         {
            return _personId;
         }

         MSAxEntity mSAxEntity = AxProxiesManager.GetEntity(DynamicServiceContext, MSAxConfigurableType.PersonUser, sysUserId);
         if (mSAxEntity != null)
         {
            // AX2012 exposes the party as "PersonParty"; every other version uses "PartyNumber".
            var personFieldId = DynamicServiceContext.AxIdentifier.AxVersion == MPC.Common.Integration.MSAx.MSAxVersion.AX2012 ? "PersonParty" : "PartyNumber";
            _personId = mSAxEntity.Properties[personFieldId].ToString();
            Log.WriteDiagIf(1, () => personFieldId + _personId);
            return _personId;
         }

         return null;
      }
      
      /// <summary>
      /// Maps a party id to a personnel number through the HcmWorker entity, caching a found value
      /// and returning null when no worker matches.
      /// </summary>
      private string getCurrentHcmWorkerId(string personId)
      {
         if (!string.IsNullOrEmpty(_hcmWorkerId))
         {
            return _hcmWorkerId;
         }

         MSAxEntity mSAxEntity = AxProxiesManager.GetEntity(DynamicServiceContext, MSAxConfigurableType.HcmWorker, personId);
         if (mSAxEntity != null)
         {
            _hcmWorkerId = mSAxEntity.Properties["PersonnelNumber"].ToString();
            Log.WriteDiagIf(1, () => "HcmWorker: " + _hcmWorkerId);
            return _hcmWorkerId;
         }

         Log.WriteDiagIf(1, "No Worker with personId: " + personId);
         return null;
      }

      /// <summary>
      /// Resolves the signed-in AX user once per instance into _whoAmI, picking up the language
      /// and, on AX7, the worker id. It then hands off to getHcmWorkerId. AX2009 skips the lookup,
      /// leaving _whoAmI null.
      /// </summary>
      private void queryCurrentUserInfo(MPC.Common.Integration.MSAx.AxIdentifier identifier)
      {
         // After a successful lookup, later calls return here. When no SystemUser matched, _whoAmI
         // stays null and the lookup is repeated.
         if (_whoAmI != null) return;

         if (identifier.AxVersion != MPC.Common.Integration.MSAx.MSAxVersion.AX2009)
         {
            string userIdentifierPropName;
            string userLanguagePropName;
            string hcmWorkerPropName = string.Empty;
            string uniqueUserName;

            if (identifier.AxVersion == MPC.Common.Integration.MSAx.MSAxVersion.AX7)
            {
               userIdentifierPropName = "Id";
               userLanguagePropName = "UserInfo_language";
               hcmWorkerPropName = "HcmWorkerId";

               // Prefers the caller's OAuth header and falls back to the service account's.
               // Removing "Bearer " leaves the raw JWT, whose unique_name claim is used as the
               // user name.
               string header = string.IsNullOrEmpty(DynamicServiceContext.OAuthHeader) ? DynamicServiceContext.ServiceAccountOAuthHeader : DynamicServiceContext.OAuthHeader;
               string token = header.Replace("Bearer ", string.Empty);
               var jwtSecurityToken = (JwtSecurityToken)new JwtSecurityTokenHandler().ReadToken(token);

               uniqueUserName = jwtSecurityToken.Claims.FirstOrDefault(claim => claim.Type == "unique_name")?.Value;
            }
            else
            {
               userIdentifierPropName = "id";
               userLanguagePropName = "language";

               // Non-AX7 user name order: valid non-default service credentials first, then valid
               // non-default user credentials, then the Windows identity of the process.
               var serviceAuthCredential = DynamicServiceContext.GetServiceAuthCredentials() as IAuthUserNamePasswordCredential;
               if (serviceAuthCredential != null && serviceAuthCredential.IsValid && !serviceAuthCredential.IsDefault)
               {
                  uniqueUserName = serviceAuthCredential.UserName;
               }
               else
               {
                  var userAuthCredential = DynamicServiceContext.GetUserAuthCredentials() as IAuthUserNamePasswordCredential;
                  if (userAuthCredential != null && userAuthCredential.IsValid && !userAuthCredential.IsDefault)
                  {
                     uniqueUserName = userAuthCredential.UserName;
                  }
                  else
                  {
                     uniqueUserName = WindowsIdentity.GetCurrent().Name;
                  }
               }
            }

            // A null entity leaves _whoAmI unset and skips the language and worker fields, but the
            // context update and HcmWorker step below still run.
            MSAxEntity entity = AxProxiesManager.GetEntity(DynamicServiceContext, MSAxConfigurableType.SystemUser, uniqueUserName);
            if (entity != null)
            {
               _whoAmI = retrieveUserInfo(identifier, entity, userIdentifierPropName, "PersonName");
               if (_uiLanguageId == null)
               {
                  _uiLanguageId = entity.Properties[userLanguagePropName].ToString();
                  Log.WriteDiagIf(1, () => userLanguagePropName + ": " + _uiLanguageId);
               }

               // Only AX7 names a worker property, so on AX2012 this is skipped and the id comes
               // from getHcmWorkerId instead.
               if (string.IsNullOrEmpty(_hcmWorkerId) && !string.IsNullOrEmpty(hcmWorkerPropName))
               {
                  _hcmWorkerId = entity.Properties[hcmWorkerPropName].ToString();
                  Log.WriteDiagIf(1, () => hcmWorkerPropName + ": " + _hcmWorkerId);
               }
            }
         }

         // Save User Info for later use
         DynamicServiceContext.WhoAmI = _whoAmI;

         // Retrieve HcmWorker id from AX
         getHcmWorkerId(_hcmWorkerId);
      }

      /// <summary>
      /// Builds the user record from the SystemUser entity; missing properties become null fields.
      /// On AX7 it also attaches the user's security roles.
      /// </summary>
      private Core.AxWhoAmI retrieveUserInfo(MPC.Common.Integration.MSAx.AxIdentifier identifier, MSAxEntity mSAxEntity, string userIdentifierPropName, string userNamePropName)
      {
         var fullUserName = mSAxEntity.GetProperty(userNamePropName)?.Value.ToString();
         var userId = mSAxEntity.GetProperty(userIdentifierPropName)?.Value.ToString();
         var userAlias = mSAxEntity.GetProperty("Alias")?.Value.ToString();
         var company = identifier?.Company?.Name;

         var retVal = new Core.AxWhoAmI(userId, false, identifier, userAlias, fullUserName, company);

         if (identifier.AxVersion == MPC.Common.Integration.MSAx.MSAxVersion.AX7)
         {
            var roles = new List<Core.AxRole>();

            // Security assignments are looked up by the user id just read. Each assignment must
            // carry both an identifier and a name.
            var systemUserRoles = AxProxiesManager.GetEntities(DynamicServiceContext, MSAxConfigurableType.SecurityAssignments, new[] { userId }).ToArray();
            for (int i = 0; i < systemUserRoles.Length; i++)
            {
               roles.Add(new Core.AxRole(systemUserRoles[i].GetProperty("SecurityRoleIdentifier")?.Value.ToString(), systemUserRoles[i].GetProperty("SecurityRoleName")?.Value.ToString()));

               // A single incomplete role aborts the whole user lookup with an exception, which
               // initState either logs or rethrows.
               if (roles[i].Id == null || roles[i].Name == null)
               {
                  throw new Exception("Error adding roles for user : " + fullUserName);
               }
            }

            retVal.SetRoles(roles);
         }

         return retVal;
      }

      /// <summary>
      /// Sets the context's worker id, taking the first available source in order: the configured
      /// HcmWorkerId setting, the known id, the cached id for this user, and finally a person and
      /// worker lookup. The lookup runs only when BOM or route approval is enabled.
      /// </summary>
      private void getHcmWorkerId(string knownHcmWorkerId)
      {
         // when HcmWorkerId is specified in web.config, update SaveContext
         if (!string.IsNullOrEmpty(AxSettings.HcmWorkerId))
         {
            // A configured worker id takes priority even when the user has a worker of their own.
            DynamicServiceContext.HcmWorkerId = AxSettings.HcmWorkerId;
         }
         else if (!string.IsNullOrEmpty(knownHcmWorkerId))
         {
            DynamicServiceContext.HcmWorkerId = knownHcmWorkerId;
         }
         else if (_whoAmI?.UserId != null && AxCache.HcmWorkerIds.ContainsKey(_whoAmI.UserId))
         {
            // AxCache.HcmWorkerIds holds ids found by earlier lookups, keyed by user id, so repeat
            // lookups are skipped.
            DynamicServiceContext.HcmWorkerId = AxCache.HcmWorkerIds[_whoAmI.UserId];
         }
         else
         {
            if (CompanySettings.ApproveBoms || CompanySettings.ApproveRoutes)
            {
               // AX7 searches by the user's full name, while other versions search by user id.
               var searchFactor = AxIdentifier.AxVersion == MPC.Common.Integration.MSAx.MSAxVersion.AX7 ? _whoAmI?.FullName : _whoAmI?.UserId;

               Log.WriteDiagIf(1, () => "User Search: " + searchFactor);

               DynamicServiceContext.PersonId = getCurrentPersonId(searchFactor);
               DynamicServiceContext.HcmWorkerId = getCurrentHcmWorkerId(DynamicServiceContext.PersonId);

               // Approval needs a worker, so a failed lookup stops initialization here when
               // approvals are enabled.
               if (string.IsNullOrEmpty(DynamicServiceContext.HcmWorkerId))
               {
                  throw new ArgumentNullException($"BOMs and/or Routes cannot be approved without an associated HcmWorker. Please associate a worker to the current user '{searchFactor}' or specify a default HCMWorker in the Renlerio web.config settings section.");
               }

               // Update the cache
               if (_whoAmI?.UserId != null)
               {
                  // The ContainsKey check keeps a second add for the same user from throwing a
                  // duplicate-key exception.
                  if (!AxCache.HcmWorkerIds.ContainsKey(_whoAmI.UserId))
                  {
                     AxCache.HcmWorkerIds.Add(_whoAmI.UserId, DynamicServiceContext.HcmWorkerId);
                  }
               }
            }
         }
      }
      #endregion

      /// <summary>
      /// Rebuilds the target entity from the PropertyCache entries that Connect writes. Any
      /// property that is missing stays at its default.
      /// </summary>
      private static Core.Entities.AxEntityIdentifier getEntityIdentifierFromContext()
      {
         Core.Entities.AxEntityIdentifier retVal = new Core.Entities.AxEntityIdentifier();
         try
         {
            if (PropertyCache.Current.ContainsKey("EntityId"))
            {
               retVal.Id = PropertyCache.Current["EntityId"] as string;
            }
            if (PropertyCache.Current.ContainsKey("EntityType"))
            {
               // Only SalesQuotation, SalesOrder and ExpConfigurationItem are copied; any other
               // cached type leaves Type at its default value.
               switch (PropertyCache.GetCacheValue<MPC.Common.Integration.MSAx.MSAxConfigurableType>("EntityType"))
               {
                  case MPC.Common.Integration.MSAx.MSAxConfigurableType.SalesQuotation:
                     retVal.Type = MPC.Common.Integration.MSAx.MSAxConfigurableType.SalesQuotation;
                     break;
                  case MPC.Common.Integration.MSAx.MSAxConfigurableType.SalesOrder:
                     retVal.Type = MPC.Common.Integration.MSAx.MSAxConfigurableType.SalesOrder;
                     break;
                  case MPC.Common.Integration.MSAx.MSAxConfigurableType.ExpConfigurationItem:
                     retVal.Type = MPC.Common.Integration.MSAx.MSAxConfigurableType.ExpConfigurationItem;
                     break;
               }
            }
            // A NullReferenceException thrown here or above is logged, and the identifier filled
            // so far is still returned.
            retVal.Company = PropertyCache.GetCacheValue<MPC.Common.Integration.MSAx.AxCompanyIdentifier>("Company").Name;
         }
         catch (NullReferenceException e)
         {
            Log.WriteException(e);
         }
         return retVal;
      }

      /// <summary>
      /// Builds the DynamicServiceContext at most once. It returns true when the context exists or
      /// was just built; on failure it returns false or rethrows, depending on throwExceptions.
      /// </summary>
      private bool initState(MPC.Common.Integration.MSAx.AxConnectParameters connectParameters, bool throwExceptions)
      {
         try
         {
            // Because of this early return, parameters passed on a later Connect are ignored once
            // a context exists.
            if (DynamicServiceContext != null)
            {
               return true;
            }

            Log.WriteDiagIf(1, "Initializing connection context.");

            string axCompanyName;
            Core.Entities.AxEntityIdentifier axEntityIdentifier = null;
            // Explicit connect parameters win. Without them, the entity and company come from the
            // PropertyCache.
            if (connectParameters != null)
            {
               axEntityIdentifier = new Core.Entities.AxEntityIdentifier();
               axEntityIdentifier.Company = connectParameters.Company;
               axEntityIdentifier.Id = connectParameters.EntityId;
               axEntityIdentifier.Type = connectParameters.EntityType;
               axCompanyName = connectParameters.Company;
            }
            else
            {
               axEntityIdentifier = getEntityIdentifierFromContext();
               axCompanyName = axEntityIdentifier.Company;
            }

            // Server, ports, SSL and credentials always come from AxSettings; only the company is
            // taken from this call's input.
            MPC.Common.Integration.MSAx.AxIdentifier axIdentifier = new MPC.Common.Integration.MSAx.AxIdentifier(AxSettings.AxVersion, AxSettings.ServerInstance,
               AxSettings.WebServiceServer, AxSettings.WebServicePort, AxSettings.NetTcpEndpointPort,
               AxSettings.WebServiceSSLEnabled,
               new MPC.Common.Integration.MSAx.AxCompanyIdentifier(axCompanyName), AxSettings.GetAuthCredentials());
            switch (axIdentifier.AxVersion)
            {
               case MPC.Common.Integration.MSAx.MSAxVersion.AX2009:
                  DynamicServiceContext = new Core.DynamicServiceContext(_extension, ExecContext, axIdentifier,
                     new Core.Sdk.Ax2009.Ax2009DataBridge(axEntityIdentifier), connectParameters);
                  break;
               case MPC.Common.Integration.MSAx.MSAxVersion.AX2012:
                  DynamicServiceContext = new Core.DynamicServiceContext(_extension, ExecContext, axIdentifier,
                     new Core.Sdk.Ax2012.Ax2012DataBridge(axEntityIdentifier), connectParameters);
                  break;
               case MPC.Common.Integration.MSAx.MSAxVersion.AX7:
                  // For AX7, an OAuth header in the PropertyCache replaces any credentials on the
                  // connect parameters, creating them if needed.
                  if (PropertyCache.Current.ContainsKey("OAuthHeader"))
                  {
                     string token = (PropertyCache.Current["OAuthHeader"] as string)?.Replace("Bearer ", string.Empty);
                     if (connectParameters == null)
                     {
                        connectParameters = new MPC.Common.Integration.MSAx.AxConnectParameters();
                     }

                     connectParameters.AuthCredentials = new AuthTokenCredential(token);
                  }

                  // The AX7 bridge reports messages through ax7DataBridge_ChannelMessageSent,
                  // which applies the once-per-run filtering.
                  _axDataBridge = new Ax7DataBridge(axEntityIdentifier, ax7DataBridge_ChannelMessageSent);
                  DynamicServiceContext = new Core.DynamicServiceContext(_extension, ExecContext, axIdentifier,_axDataBridge, connectParameters);
                  break;
            }

            // copy the explicit entity identifier into the DynamicServiceContext.EntityIdentifier
            if (DynamicServiceContext != null)
            {
               // Overwrites whatever identifier the context constructor derived, so the explicit
               // or cached one is authoritative.
               DynamicServiceContext.EntityIdentifier = axEntityIdentifier;

               // If we don't copy the axConnectionParams to the DynamicServiceContext the Extension Util has to
               //  dig through procedural code to discover that entity rather than using the connection parameters
               //  already provided by the IWebIntegrator interface
               if (connectParameters != null)
               {
                  DynamicServiceContext.ConnectParameters = connectParameters;
               }
            }

            // Runs only after the context is assigned, because the user lookup reads
            // DynamicServiceContext.
            queryCurrentUserInfo(axIdentifier);

            Log.WriteDiagIf(1, "Done initializing connection context.");
            return true;
         }
         catch (Exception e)
         {
            Log.WriteException(e, "Could not initialize connection.");
            if (throwExceptions)
            {
               throw;
            }
            return false;
         }
      }

      /// <summary>
      /// OncePerRun messages are forwarded only the first time each name is seen since the last
      /// clear; all other messages are always forwarded.
      /// </summary>
      private void ax7DataBridge_ChannelMessageSent(object sender, MessageSentEventArgs e)
      {
         // A repeated OncePerRun message falls into this empty branch and is dropped.
         if (e.Handling == MessageHandling.OncePerRun && _handleOnceMessagesHandled.Contains(e.MessageName))
         {
         }
         else if (e.Handling == MessageHandling.OncePerRun)
         {
            _handleOnceMessagesHandled.Add(e.MessageName);
            ExecContext.MessageChannels.Send(e.MessageType, e.FuncGetMessage, e.DiagnosticLevel);
         }
         else
            ExecContext.MessageChannels.Send(e.MessageType, e.FuncGetMessage, e.DiagnosticLevel);
      }
      
      #region Configurator IWebIntegratorBase Methods

      /// <summary>
      /// Configurator instantiates configurator configurationExtensions using this property that returns the extension Type
      /// </summary>
      public static Type ExtensionType => typeof(Core.AxWebIntegratorExtensionBase);

      /// <summary>
      /// AX2009 and AX2012 use "MSAX". AX7 and any other version use "MSAX7".
      /// </summary>
      public static string DefaultTheme
      {
         get
         {
            switch (AxSettings.AxVersion)
            {
               case MPC.Common.Integration.MSAx.MSAxVersion.AX2009:
               case MPC.Common.Integration.MSAx.MSAxVersion.AX2012:
                  return "MSAX";
               case MPC.Common.Integration.MSAx.MSAxVersion.AX7:
                  return "MSAX7";
               default:
                  return "MSAX7";
            }
         }
      }

      /// <summary>
      /// Only AxConnectParameters do any work. Any other parameter object, including null, returns
      /// true without touching state. Errors are logged and reported as false.
      /// </summary>
      public override bool Connect(IWebIntegratorConnect connectParameters)
      {
         using (new DiagTiming(_log, "MSAxIntegrator::IWebIntegrator4.Connect()"))
         {
            try
            {
               // Run-time Connect allows override of connection parameters from WebAdminConfigurator 
               if (connectParameters is MPC.Common.Integration.MSAx.AxConnectParameters axConnect)
               {
                  // Load the Settings from the Connect parameters
                  PropertyCache.Init();

                  // EntityId
                  PropertyCache.Current.Add("EntityId", axConnect.EntityId);
                  PropertyCache.Current.Add("EntityType", axConnect.EntityType);
                  PropertyCache.Current.Add("Company", new MPC.Common.Integration.MSAx.AxCompanyIdentifier(axConnect.Company));

                  // On AX7, plain user name and password credentials become an Azure public-client
                  // credential, but only when both OAuth client id and authority URI are
                  // configured.
                  if (AxSettings.AxVersion == MPC.Common.Integration.MSAx.MSAxVersion.AX7 &&
                      axConnect.AuthCredentials is UserNamePasswordCredential userNamePassword &&
                      !string.IsNullOrEmpty(AxSettings.OAuth_ClientId) &&
                      !string.IsNullOrEmpty(AxSettings.OAuth_AuthUri))
                  {
                     axConnect.AuthCredentials = new AzurePublicClientUserNamePasswordCredential(
                        AxSettings.OAuth_ClientId,
                        new Uri(AxSettings.OAuth_AuthUri),
                        userNamePassword.UserName,
                        userNamePassword.Password);
                  }

                  return connect(axConnect);
               }

               return true;
            }
            catch (Exception e)
            {
               Log.WriteException(e, "Could not setup connection context with the parameters that were provided.");
               return false;
            }
         }
      }

      /// <summary>
      /// Connect's result is ignored. Load instead depends on initState throwing, which is then
      /// turned into LoadResult.Failure.
      /// </summary>
      public override LoadResult Load(LoadParameters parameters)
      {
         try
         {
            // Perform any required connection
            Connect(parameters.ConnectParameters);
            // A connection that could not be initialized fails the load.
            initState(null, true);

            string xmlConfiguration = LoadConfiguration();
            
            // A context is acquired only when the caller asks for it; otherwise the result carries
            // null.
            return FullXmlLoadResult.Success(parameters.PerformAcquireContext ? AcquireContext() : null, xmlConfiguration);
         }
         catch (Exception e)
         {
            Log.WriteException(e, "Encountered an error when loading the Configuration XML.  See logs for details.");            
            return LoadResult.Failure(null);
         }
      }

      /// <summary>
      /// Connect's result is ignored here as well. Exceptions from SaveConfiguration are not caught
      /// in this method and reach the caller.
      /// </summary>
      public override SaveResult Save(SaveParameters parameters)
      {
         // Perform any required connection
         Connect(parameters.ConnectParameters);

         return SaveConfiguration(parameters.ConfigurationXml, parameters.SaveContext)
           ? SaveResult.Success(parameters.SaveContext.LineItemId, parameters.ConfigurationXml, null)
           : SaveResult.Failure;
      }

      /// <summary>
      /// Builds state from explicit parameters and converts any failure into false. The log records
      /// the URL and company when a context exists.
      /// </summary>
      private bool connect(MPC.Common.Integration.MSAx.AxConnectParameters connectParameters)
      {
         using (new DiagTiming(_log, "MSAxIntegrator::connect()"))
         {
            try
            {
               initState(connectParameters, true);

               return true;
            }
            catch (Exception e)
            {
               Log.WriteException(e, "Error connecting to the AX instance.\r\n"
                  + $"Unable to create AX Proxy instance.\r\n\tAX URL:      {DynamicServiceContext?.AxIdentifier.GetRootWebServiceUrl()}\r\n\tCompany: {DynamicServiceContext?.AxIdentifier.Company.Name}\r\n");

               return false;
            }
         }
      }
      #endregion

      #region indexer
      /// <summary>
      /// Provides access to extended features defined for this integrator.<para />
      /// Possible values: configxml, integrationtarget, broker
      /// </summary>
      public override object this[string key]
      {
         // Keys are matched exactly, so a different case returns null. "configxml" fetches live
         // from the data bridge and needs an initialized context.
         get
         {
            switch (key)
            {
               case "configxml":
                  return _dynamicServiceContext.AxDataBridge.GetConfigXml();
               case "integrationtarget":
                  return "MSAx";
               case "broker":
                  return getBroker();
               default:
                  return null;
            }
            }
         }

      /// <summary>
      /// A new broker wrapping this integrator is created on each "broker" lookup.
      /// </summary>
      private IWebIntegratorBroker getBroker() => new Core.AxIntegratorBroker(this);
      #endregion

      /// <summary>
      /// Builds a fresh WebIntegratorContext on every call, after forcing initialization. It fills
      /// in user, context XML, extension-derived access and constraints, and securables for the
      /// user, company and each role.
      /// </summary>
      public override WebIntegratorContext AcquireContext()
      {
         _context = new WebIntegratorContext();
         initState(null, true);

         var extCtx = new Core.AxContext(DynamicServiceContext, null);

         // The web user name is used here, not the AX user, so the two can differ.
         _context.UserId = GetUserId();

         _context.XmlContext = getXmlContext();
         _context.UserAccess = _extension.GetUserAccess(extCtx);
         _context.License = LicenseInfo.Unlimited;
         _context.Constraints = _extension.RetrieveSeriesModelConstraints(extCtx);
         _context.OverrideModelChangeBehavior = _extension.RetrieveModelChangeBehavior(extCtx);
         _context.CustomFunctionBuilder = new MSAxCustomFunctionBuilder(_whoAmI);

         // With no resolved AX user, no securables are added.
         if (_whoAmI != null)
         {
            // Security, Roles & Company
            _context.AddSecurable(new TypedSecurableId(SecurableTypeId.SecurableUser, _whoAmI.UserId, null));
            _context.AddSecurable(new TypedSecurableId(SecurableTypeId.SecurableCompany, _whoAmI.Company, null));
            foreach (var role in _whoAmI.Roles)
            {
               _context.AddSecurable(new TypedSecurableId(SecurableTypeId.SecurableRole, role.Id, null));
            }
         }

         return _context;
      }

      #region Configurator methods
      /// <summary>
      /// Returns null when initialization fails. Otherwise the extension's after-load hook receives
      /// the stored XML, which is null when there is no entity to load from.
      /// </summary>
      public override string LoadConfiguration()
      {
         // Resets once-per-run message tracking so this load can show those messages again.
         _handleOnceMessagesHandled.Clear();

         if (!initState(null, false)) return null;

         var extCtx = new Core.AxContext(DynamicServiceContext, null);

         Core.AxIntegratorExtensionUtility.BeforeLoadConfigXmlAx(DynamicServiceContext, extCtx);

         string configXml = null;
         // Data is fetched only when both an entity type and an id are known; otherwise only the
         // before and after hooks run.
         if (DynamicServiceContext.EntityIdentifier.Type != MSAxConfigurableType.None
            && !string.IsNullOrEmpty(DynamicServiceContext.EntityIdentifier.Id))
         {
            try
            {
               // PHASE LOAD
               ExecContext.MessageChannels.ClientPhase(() => PHASE_LOAD);

               // STEP LOADING
               ExecContext.MessageChannels.ClientStep(() => STEP_LOADING);

               configXml = _dynamicServiceContext.AxDataBridge.GetConfigXml();
            }
            finally
            {
               // STEP LOADED
               ExecContext.MessageChannels.ClientStep(() => STEP_LOADED);
            }
         }
         // The extension's return value, not configXml itself, is what callers receive.
         return Core.AxIntegratorExtensionUtility.AfterLoadConfigXmlAx(DynamicServiceContext, extCtx, configXml);
      }

      /// <summary>
      /// Stores the save context and dispatches to the save implementation for the version. It
      /// returns false when initialization fails, and always sends STEP_SAVED, even when the save
      /// throws.
      /// </summary>
      public override bool SaveConfiguration(string xmlConfiguration, SaveContext saveContext)
      {
         _handleOnceMessagesHandled.Clear();

         using (new DiagTiming(_log, "MSAxIntegrator::IWebIntegrator3.SaveConfiguration()"))
         {
            if (!initState(null, false))
               return false;

            // Set before the version switch so the save implementation can read the line item
            // context from DynamicServiceContext.
            DynamicServiceContext.SaveContext = saveContext;

            try
            {
               // PHASE SAVE
               ExecContext.MessageChannels.ClientPhase(() => PHASE_SAVE);

               switch (AxIdentifier.AxVersion)
               {
                  case MPC.Common.Integration.MSAx.MSAxVersion.AX2009:
                     var save2009 = new SaveAx2009ConfigurationImpl(_dynamicServiceContext, xmlConfiguration);
                     return save2009.Save();
                  case MPC.Common.Integration.MSAx.MSAxVersion.AX2012:
                     var save2012 = new SaveAx2012ConfigurationImpl(_dynamicServiceContext, xmlConfiguration);
                     return save2012.Save();
                  case MPC.Common.Integration.MSAx.MSAxVersion.AX7:
                     var save7 = new SaveAx7ConfigurationImpl(_dynamicServiceContext, xmlConfiguration);
                     return save7.Save();
                  default:
                     // Only the three known versions can save; any other version throws.
                     throw new Core.MSAxIntegratorException($@"Unhandled AxVersion: {AxIdentifier.AxVersion}");
               }
            }
            finally
            {
               // STEP SAVED
               ExecContext.MessageChannels.ClientStep(() => STEP_SAVED);
            }
         }
      }      
      
      /// <summary>
      /// Gets the Extension object for this integrator.  If an extension has not been instantiated, will return an empty
      /// Extension object.
      /// </summary>
      public override WebIntegratorExtensionBase Extension => _extension;

      /// <summary>
      /// Writes the mpccontext XML with the host, company, header type and id, user, and any mapped
      /// inbound header and customer fields. A failure is logged and rethrown.
      /// </summary>
      private string getXmlContext()
      {
         XmlTextWriter xtw;
         StringWriter sw;
         try
         {
            sw = new StringWriter(new StringBuilder());
            xtw = new XmlTextWriter(sw);

            // Root element
            xtw.WriteStartElement("mpccontext");

            // MPC Constants
            xtw.WriteElementString("hostsystem", "MSAX");
            // The service URL and company name come from the initialized identifier, so this
            // requires a prior initState.
            xtw.WriteElementString("hostsystemurl", AxIdentifier.GetRootWebServiceUrl());
            xtw.WriteElementString("orgname", AxIdentifier.Company.Name);

            // Header Data
            xtw.WriteElementString("headertype", $@"MSAX.{AxProxiesManager.GetEntityType(DynamicServiceContext, EntityIdentifier.Type).Name}");
            // The user id is the web or Windows identity from GetUserId, not the AX user id.
            xtw.WriteElementString("userid", GetUserId());
            xtw.WriteElementString("headerid", EntityIdentifier.Id);

            // Without both an id and a type, the XML holds only the constant and header elements.
            if (!string.IsNullOrEmpty(EntityIdentifier.Id) && EntityIdentifier.Type != MSAxConfigurableType.None)
            {
               // Loads the inbound mappings for the header's entity type. Their properties drive
               // which fields are written as XML elements.
               var mappings = new EntityMappings(string.Empty, AxProxiesManager.GetEntityType(DynamicServiceContext, EntityIdentifier.Type).Name, "MSAX", MappingKind.None, MappingDirectionFlags.Inbound);

               // Object Data
               if (mappings.HasInbound)
               {
                  getSalesObjectContextXml(xtw, mappings.InboundProperties);
               }

               // Customer Data
               if (mappings.HasInboundRelationships)
               {
                  // AX2012 names the customer relationship "AxdEntity_Customer"; other versions
                  // use "Customer".
                  string customerTypeName = AxIdentifier.AxVersion == MPC.Common.Integration.MSAx.MSAxVersion.AX2012 ? "AxdEntity_Customer" : "Customer";
                  MappedRelationship customerRel = mappings.InboundRelationships.FirstOrDefault(i => i.EntityType.AreEqual(customerTypeName));
                  if (customerRel != null && customerRel.HasProperties)
                  {
                     getCustomerContextXml(xtw, customerRel.InboundProperties);
                  }
               }
            }
            xtw.WriteEndElement();

            // The formatting delegate runs only when diagnostic level 1 is enabled.
            Log.WriteDiagIf(1, () => "Context XML:\r\n" + sw.GetStringBuilder().ToString().FormatXml(false), "Context XML");
         }
         catch (Exception e)
         {
            Log.WriteException(e, "Unable to retrieve context.");
            throw;
         }

         // The StringWriter's builder holds everything written, so the XML is returned directly
         // from it.
         return sw.GetStringBuilder().ToString();
      }

      /// <summary>
      /// Writes one element per mapped header property, named by its PropID. A null field falls
      /// back to the mapping's default value.
      /// </summary>
      private void getSalesObjectContextXml(XmlTextWriter xtw, InboundPropertyCollection props)
      {
         if (props.Any())
         {
            Log.WriteDiagIf(1, () => $"Getting sales order record for {EntityIdentifier.Type} no. {EntityIdentifier.Id}");
            // The header is fetched once per instance and also reused by getCustomerContextXml.
            if (_currentEntity == null)
            {
               _currentEntity = AxProxiesManager.GetEntity(_dynamicServiceContext, EntityIdentifier.Type, EntityIdentifier.Id);
            }
            Log.WriteDiagIf(1, () => $"Got sales order record for {EntityIdentifier.Type} no. {EntityIdentifier.Id} ");

            foreach (MappedInboundProp contextPropField in props)
            {
               Log.WriteDiagIf(1, () => $"Getting value for field {contextPropField.AttributeName} and PropId {contextPropField.PropID}", "Context Prop Fields");

               object propVal = _currentEntity.Properties[contextPropField.AttributeName];
               string propValStr = null;
               if (propVal != null)
               {
                  propValStr = propVal.ToString();
               }
               else
               {
                  propValStr = contextPropField.DefaultValue;
               }

               Log.WriteDiagIf(1, () => $"Got value for field {contextPropField.AttributeName} and PropId {contextPropField.PropID}: {propValStr}", "Context Prop Fields");
               xtw.WriteElementString(contextPropField.PropID, propValStr);
            }
         }
      }

      /// <summary>
      /// Writes mapped customer fields the same way as the header fields. When the header has no
      /// customer id, the default customer is used.
      /// </summary>
      private void getCustomerContextXml(XmlTextWriter xtw, InboundPropertyCollection props)
      {
         if (props.Any())
         {
            MSAxEntity customerEntity;
            var customerWorker = new CustomerWorker(DynamicServiceContext);
            // The cached header is passed in so the customer id can be read without fetching the
            // header again.
            string customerId = customerWorker.getCustomerId(EntityIdentifier.Type, EntityIdentifier.Id, _currentEntity);
            if (string.IsNullOrEmpty(customerId))
            {
               Log.WriteDiagIf(1, () => $"There is no customer record for {EntityIdentifier.Type} no. {EntityIdentifier.Id}", "Customer Record");
               customerEntity = customerWorker.GetDefaultCustomer();
            }
            else
            {
               Log.WriteDiagIf(1, () => $"Getting customer record for {EntityIdentifier.Type} no. {EntityIdentifier.Id}", "Customer Record");
               customerEntity = customerWorker.GetCustomer(customerId);
            }
            Log.WriteDiagIf(1, () => $"Got customer record for {EntityIdentifier.Type} no. {EntityIdentifier.Id}: {(customerEntity == null ? "(null)" : customerId)}", "Customer Record");
            
            foreach (MappedInboundProp contextPropField in props)
            {
               Log.WriteDiagIf(1, () => $"Getting value for field {contextPropField.AttributeName} and PropId {contextPropField.PropID}", "Context Prop Fields");

               object propVal = customerEntity.Properties[contextPropField.AttributeName];
               string propValStr = null;
               if (propVal != null)
               {
                  propValStr = propVal.ToString();
               }
               else
               {
                  propValStr = contextPropField.DefaultValue;
               }

               Log.WriteDiagIf(1, () => $"Got value for field {contextPropField.AttributeName} and PropId {contextPropField.PropID}: {propValStr}", "Context Prop Fields");
               xtw.WriteElementString(contextPropField.PropID, propValStr);
            }
         }
      }

      /// <summary>
      /// Releases only the AX7 data bridge; no other resource is disposed here.
      /// </summary>
      public override void Dispose()
      {
         _axDataBridge?.Dispose();
      }

      #region SalesLineWorker
      /// <summary>
      /// Reloads the configuration XML and prepares assemblies from it. It returns null when there
      /// is no XML, for example when initialization failed or no entity is targeted.
      /// </summary>
      private SalesLineBomRouteWorker getBomRouteWorker()
      {
         string configXmlStr = LoadConfiguration();
         if (string.IsNullOrEmpty(configXmlStr))
         {
            return null;
         }

         var worker = new SalesLineBomRouteWorker(DynamicServiceContext);
         worker.PrepareAssembliesFromConfigXml(configXmlStr);
         return worker;
      }
      #endregion SalesLineWorker

      /// <summary>
      /// Returns the HTTP user's name when one is present. If reading it throws, or there is no
      /// user, it falls back to the process's Windows identity.
      /// </summary>
      private static string GetUserId()
      {
         try
         {
            if (HttpContext.Current.User != null)
            {
               return HttpContext.Current.User.Identity.Name;
            }
         }
         catch (Exception e)
         {
            Log.WriteError("Unable to establish configurator user identity: " + e.Message);
         }

         return WindowsIdentity.GetCurrent().Name;
      }

      /// <summary>
      /// Lists the assemblies in the loaded configuration as BOM candidates. As a side effect it
      /// records the sales lines that carry an Exp_linenumber, for SaveConfiguration to use.
      /// </summary>
      public override List<Core.Entities.CreateBomInfo> GetAssemblyItems()
      {
         initState(null, true);

         MSAxEntity axSalesOrder = Core.AxUtility.GetEntityById(DynamicServiceContext, EntityIdentifier.Id);

         // Get existing AX lines to update with BOM/route
         List<MSAxEntity> axLines = null;
         
         if (DynamicServiceContext.AxIdentifier.AxVersion == MPC.Common.Integration.MSAx.MSAxVersion.AX2012)
         {            
            // AX2012 returns lines nested in the header under "SalesLine" or "SalesQuotationLine".
            // Other versions query the lines separately by LineTypeId.
            string lineType = axSalesOrder.ObjectType == MSAxConfigurableType.SalesOrder ? "SalesLine" : "SalesQuotationLine";
            axLines = axSalesOrder[lineType].DynamicValueList.Cast<MSAxEntity>().ToList();
         }
         else
         {
            axLines = Core.AxUtility.GetEntities(DynamicServiceContext, DynamicServiceContext.LineTypeId, EntityIdentifier.Id).ToList();
         }
         
         // Save the existing lines for SaveConfiguration to use in the event the lines are not loaded into context
         DynamicServiceContext.ExistingLines = axLines.Where(d => d.Properties["Exp_linenumber"] != null).ToList();

         var retVal = new List<Core.Entities.CreateBomInfo>();

         // No configuration yields an empty list rather than an error.
         SalesLineBomRouteWorker worker = getBomRouteWorker();
         if (worker != null)
         {
            foreach (Core.Entities.AxAssembly axAssembly in worker.AssemblyItems)
            {
               var bomInfo = new Core.Entities.CreateBomInfo(axAssembly.ItemId, axAssembly.Name, axAssembly.Rid, axAssembly.ConfigLineNo, true);
               retVal.Add(bomInfo);
            }
         }

         return retVal;
      }

      /// <summary>
      /// Matches requested line items to existing AX lines by line number and record id. It then
      /// runs BOM and route creation and saves the marked header and lines back. Every returned
      /// item shares one overall success or error result.
      /// </summary>
      public override Core.CreateBomsResponse[] CreateBomRoutes(IEnumerable<Core.Entities.CreateBomInfo> lineItems)
      {
         initState(null, true);

         MSAxEntity axSalesObj = Core.AxUtility.GetEntityById(DynamicServiceContext, EntityIdentifier.Id);

         // Need to setup the MSAXEntity Context variables to know how to save the changed entities back to Ax using the data bridge below
         DynamicServiceContext.AxDataBridge.MarkSalesEntityForUpdate(axSalesObj);

         // Chooses the nested list name for AX2012 and the line entity type for other versions,
         // depending on whether the header is an order or a quotation.
         string lineType = axSalesObj.ObjectType == MSAxConfigurableType.SalesOrder ? "SalesLine" : "SalesQuotationLine";
         MSAxConfigurableType entityType = axSalesObj.ObjectType == MSAxConfigurableType.SalesOrder ? MSAxConfigurableType.SalesOrderLine : MSAxConfigurableType.SalesQuotationLine;

         List<MSAxEntity> axLines = null;
         if (AxIdentifier.AxVersion == MPC.Common.Integration.MSAx.MSAxVersion.AX2012)
         {
            axLines = axSalesObj.GetMSAxDynamicValueList(lineType);
         }
         else
         {
            axLines = Core.AxUtility.GetEntities(DynamicServiceContext, entityType, EntityIdentifier.Id).ToList();
         }

         // Update AX lines with BOM / Route Id
         var axSalesObjUpdateLines = new List<MSAxEntity>();
         foreach (Core.Entities.CreateBomInfo line in lineItems)
         {
            // A line matches only when both Exp_linenumber equals ConfigLineNo and Exp_recordid
            // equals Rid. Line items without a matching line are skipped silently.
            MSAxEntity axLine = axLines.FirstOrDefault(d => d.Properties["Exp_linenumber"] != null && ((string)d.Properties["Exp_linenumber"].ToString()).AreEqual(line.ConfigLineNo) &&
                 d.Properties["Exp_recordid"] != null && ((string )d.Properties["Exp_recordid"].ToString()).AreEqual(line.Rid));

            if (axLine != null)
            {
               // Flags the line in the bridge so the save below includes it.
               DynamicServiceContext.AxDataBridge.MarkSalesLineForUpdate(axLine);
               axSalesObjUpdateLines.Add(axLine);
            }
         }

         // Save the existing lines for SaveConfiguration to use in the event the lines are not loaded into context
         DynamicServiceContext.ExistingLines = axSalesObjUpdateLines;

         SalesLineBomRouteWorker worker = getBomRouteWorker();
         var results = new List<Core.CreateBomsResponse>();
         // One shared result: if Create throws, every assembly in the response is marked Error.
         Core.CreateBomsResult createBomsResult = Core.CreateBomsResult.Success;
         try
         {
            worker.Create();
         }
         catch (Exception e)
         {
            Log.WriteException(e, "Could not create boms/routes");
            createBomsResult = Core.CreateBomsResult.Error;
         }
        
         // Without a loaded configuration there is no worker and no assembly to report.
         foreach (Core.Entities.AxAssembly item in worker?.AssemblyItems ?? Enumerable.Empty<Core.Entities.AxAssembly>())
         {
            Core.CreateBomsResponse result = new Core.CreateBomsResponse();
            result.ItemId = item.ItemId;
            result.Result = createBomsResult;
            results.Add(result);
         }

         // Save BOM updates to sales line
         Log.WriteDiagIf(1, "Saving record");
         // Only AX2012 and AX7 write changes back in this method; AX2012 stores the matched lines
         // back into the header's nested list and saves the header.
         if (AxIdentifier.AxVersion == MPC.Common.Integration.MSAx.MSAxVersion.AX2012)
         {
            axSalesObj.SetMSAxDynamicValueList(lineType, axSalesObjUpdateLines);
            Core.AxUtility.SaveEntity(DynamicServiceContext, axSalesObj);
         }
         else if (AxIdentifier.AxVersion == MPC.Common.Integration.MSAx.MSAxVersion.AX7)
         {
            // Setting the delivery properties has no impact to the created Bom data, and only serves to mark the correct
            // update methodology for the partial payload we are sending.
            Ax7DataBridge.SetDeliveryPropertiesModified(axSalesObj);
           
            // Each line is marked with its header, so the lines are saved as partial updates after
            // the header.
            foreach (var item in axSalesObjUpdateLines)
            {
               Ax7DataBridge.SetDeliveryPropertiesModified(item,axSalesObj);
            }
            
            Core.AxUtility.SaveEntity(DynamicServiceContext, axSalesObj);
            Core.AxUtility.SaveEntities(DynamicServiceContext, axSalesObjUpdateLines);
         }

         Log.WriteDiagIf(1, "Done saving record");

         return results.ToArray();
      }

      /// <summary>
      /// Saves the current compat engine's configuration through ConfigurationMgr with these
      /// process flags. It then resets the user's graph and returns the records the save recorded.
      /// Errors are logged and rethrown.
      /// </summary>
      public override IEnumerable<ExpAxProcessedRecordResult> SaveAxConfiguration(SaveProcessFlags processFlags)
      {
         try
         {
            DynamicServiceContext.ProcessFlags = processFlags;

            var userState = UserState.Get(true);
            var graph = userState.CompatEngineGraph;
            // Only the current graph's engine id is saved.
            ConfigurationMgr.Save(this, new[] { graph.CompatEngine.Id }, userState);

            // Clear the configuration graph now that it is saved so the user can start a new configuration
            graph.Clear();
            // Resetting the XML and the in-progress flag lets the next configuration start clean.
            graph.XmlConfiguration = null;
            graph.IsConfigurationInProgress = false;

            // The save fills ProcessedRecords on the shared context; the list is read here after
            // ConfigurationMgr.Save returns.
            return DynamicServiceContext.ProcessedRecords;
         }
         catch (Exception ex)
         {
            Log.WriteException(ex, "Error in SaveAxConfiguration");
            throw ex;
         }
      }
      #endregion



      /// <summary>
      /// Joins each condition with " or ", using only its first value wrapped in asterisks with
      /// quotes doubled. For example, Name with O'Neil gives "Name eq '*O''Neil*'".
      /// </summary>
      internal static string toODataFilter(Filter filter)
      {
         return string.Join(" or ", filter.Conditions.Select(con => $"{con.AttributeName} eq '*{con.Values.FirstOrDefault()?.ToString().Replace("'", "''")}*'"));
      }

      /// <summary>
      /// Maps the sort direction name to OData. Any other name gives an empty string, leaving just
      /// the column name and a trailing space in the clause.
      /// </summary>
      internal static string getOrderBy(string orderBy)
      {
         switch (orderBy)
         {
            case "Descending":
               return "desc";
            case "Ascending":
               return "asc";
            default:
               return string.Empty;
         }
      }

      /// <summary>
      /// One DTO serves both entity sets. The private setter-only properties route the SalesOrder
      /// JSON names into the same public properties the quotation names bind to.
      /// </summary>
      public class ExpSalesHeader
      {
         // We need a binding convention due to Json.net flaws

         [JsonProperty("SalesQuotationNumber")] public string SalesNumber { get; set; }
         /// <summary>
         /// Write-only alias: order numbers fill SalesNumber, so callers never need to check the
         /// entity type.
         /// </summary>
         [JsonProperty("SalesOrderNumber")] private string SalesOrderNumber { set => SalesNumber = value; }
         [JsonProperty("SalesQuotationName")] public string SalesName { get; set; }
         [JsonProperty("SalesOrderName")] private string SalesOrderName { set => SalesName = value; }
         [JsonProperty("RequestingCustomerAccountNumber")] public string CustomerAccountNumber { get; set; }
         [JsonProperty("OrderingCustomerAccountNumber")] private string OrderingCustomerAccountNumber { set => CustomerAccountNumber = value; }
      }
   }
}

#pragma warning restore CS1591
