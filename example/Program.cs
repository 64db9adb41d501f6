// The host example: does what the configurator's web site does with the integrator, one verb per job.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Renlerio.Core.Network.Security;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MPC.Common.Integration.Query;
using Renlerio.MPC.Common.StateManagement;
using Renlerio.MSAx.Core;
using Renlerio.MSAx.Core.Config;
using Renlerio.MSAx.Web.Integrator;

internal static class Program
{
   /// <summary>
   /// Printed when no verb is given and for an unknown verb; both cases exit with code 2. Options
   /// may appear anywhere, because Main separates them from the positional words before any verb is
   /// read.
   /// </summary>
   private const string Usage = @"usage: Example VERB [ARGS] [--ax AX2009|AX2012|AX7] [--user NAME] [--worker ID] [--company ID] [--lines RewriteLineNumbers|PreserveLineNumbers|PreserveNestedLineNumbers]
  info                                   what the integrator offers
  query TEXT                             ExecuteQuery(TEXT)
  load TYPE NUMBER [--context yes]       the saved configuration of a SalesOrder or SalesQuotation (and the context)
  picker TYPE [PAGES] [--filter TEXT]    the config picker's pages
  config NUMBER:TYPE                     a saved configuration picked by key
  context TYPE NUMBER                    the configurator context
  role TYPE NUMBER ROLE...               AxIsUserInRole(ROLE...)
  save TYPE NUMBER FILE [LINEITEM] [SAVETYPE]             Save(SaveParameters)
  save-ax TYPE NUMBER FILE [LINEITEM] [SAVETYPE] [FLAGS]  SaveAxConfiguration(flags) of the configuration in progress
  boms TYPE NUMBER                       the assemblies of the saved configuration
  create-boms TYPE NUMBER                create their BOMs and routes";

   /// <summary>
   /// Returns 0 when the verb completes, 1 when a connection fails or an exception reaches the
   /// handler below, and 2 when usage is shown.
   /// </summary>
   private static int Main(string[] args)
   {
      var options = new Dictionary<string, string>();
      var words = new List<string>();
      for (int i = 0; i < args.Length; i++)
      {
         // An option takes the following word as its value only when a word follows, so a trailing
         // "--x" is kept as a positional word. A repeated option keeps its last value: "--user a
         // --user b" leaves "b".
         if (args[i].StartsWith("--") && i + 1 < args.Length) options[args[i].Substring(2)] = args[++i];
         else words.Add(args[i]);
      }
      if (words.Count == 0) { Console.WriteLine(Usage); return 2; }

      // These parses run before the try block, so an unknown --ax or --lines name is not reported
      // through the "Failed:" line. ignoreCase is true, so "ax7" matches AX7. Connection() later
      // reads AxVersion to choose the default user name, so this assignment must come first.
      if (options.TryGetValue("ax", out string ax)) AxSettings.AxVersion = (MSAxVersion)Enum.Parse(typeof(MSAxVersion), ax, true);
      if (options.TryGetValue("worker", out string worker)) AxSettings.HcmWorkerId = worker;
      if (options.TryGetValue("lines", out string lines)) AxSettings.AxLineNumberBehavior = (AxLineNumberBehavior)Enum.Parse(typeof(AxLineNumberBehavior), lines, true);

      var context = new WebIntegratorExecutionContext();
      // Echoes every message posted to the context's channels, indented and tagged with its type.
      // The message text comes from calling FuncGetMessage when the event fires.
      context.MessageChannels.MessageSent += (s, e) => Console.WriteLine($"  [{e.MessageType}] {e.FuncGetMessage()}");

      try
      {
         return Run(words, options, context);
      }
      catch (Exception e)
      {
         Console.WriteLine("Failed: " + e.Message);
         return 1;
      }
   }

   /// <summary>
   /// Disposes the integrator at the end of the using block, on every return path and when an
   /// exception propagates to Main.
   /// </summary>
   private static int Run(List<string> words, Dictionary<string, string> options, WebIntegratorExecutionContext context)
   {
      using (var integrator = new MSAxIntegrator(context))
      {
         string verb = words[0];
         // Returns null past the last word, which is how each optional argument falls back to its
         // default.
         string Arg(int i) => i < words.Count ? words[i] : null;
         // Only picker and config take no document; for every other verb words 1 and 2 are TYPE
         // and NUMBER.
         bool document = verb != "picker" && verb != "config";
         // Builds fresh parameters on each call. Company defaults to "usmf". The EntityType parse
         // is case-sensitive and throws when TYPE is missing, but only for verbs that connect. The
         // default user name depends on AxVersion as it stands after --ax has been applied.
         AxConnectParameters Connection() => new AxConnectParameters
         {
            Company = options.TryGetValue("company", out string company) ? company : "usmf",
            EntityType = document ? (MSAxConfigurableType)Enum.Parse(typeof(MSAxConfigurableType), Arg(1)) : MSAxConfigurableType.None,
            EntityId = document ? Arg(2) : null,
            AuthCredentials = new UserNamePasswordCredential(options.TryGetValue("user", out string user) ? user
               : AxSettings.AxVersion == MSAxVersion.AX7 ? "admin@contoso.com" : "admin", "secret")
         };
         // Each verb that needs a live connection returns 1 as soon as this reports false, so
         // nothing further runs for that verb.
         bool Connect()
         {
            bool connected = integrator.Connect(Connection());
            Console.WriteLine("Connected: " + connected);
            return connected;
         }
         // Word `at` is the line item id, 0 when absent, and word `at`+1 is the SaveType, Standard
         // when absent. For "save SalesOrder SO1 cfg.xml 3", SaveContextOf(4) gives LineItemId 3
         // and SaveType.Standard.
         SaveContext SaveContextOf(int at) => new SaveContext
         {
            LineItemId = Arg(at) == null ? 0 : int.Parse(Arg(at)),
            SaveType = Arg(at + 1) == null ? SaveType.Standard : (SaveType)Enum.Parse(typeof(SaveType), Arg(at + 1))
         };

         switch (verb)
         {
            // Reports only what the integrator exposes itself, without connecting.
            case "info":
               Console.WriteLine("IntegrationSystem: " + integrator.IntegrationSystem);
               Console.WriteLine("DefaultTheme: " + MSAxIntegrator.DefaultTheme);
               Console.WriteLine("ExtensionType: " + MSAxIntegrator.ExtensionType.FullName);
               Console.WriteLine("Configurable entities: " + string.Join(", ", integrator.GetConfigurableEntities()));
               Console.WriteLine("integrationtarget: " + integrator["integrationtarget"]);
               Console.WriteLine("KeyColumnName: " + integrator.KeyColumnName);
               Console.WriteLine(integrator.GetDefaultConfigPickerXml());
               break;
            case "query":
               // With no TEXT an empty query is sent. A null response and a null Data table are
               // both reported, the latter as 0 rows.
               SimpleQueryResponse answer = integrator.ExecuteQuery(Arg(1) ?? "");
               Console.WriteLine(answer == null ? "Query response: null" : $"Query response: {answer.Data?.Rows.Count ?? 0} rows, more data: {answer.MoreDataExists}");
               break;
            case "load":
               // Load and save carry the connect parameters inside their own parameters instead of
               // calling Connect first. Only the presence of the context key matters, but the
               // parser needs a value after it, hence "--context yes".
               LoadResult loaded = integrator.Load(new LoadParameters { ConnectParameters = Connection(), PerformAcquireContext = options.ContainsKey("context") });
               Console.WriteLine("Loaded: " + loaded.Succeeded);
               // Configuration XML is printed only for a FullXmlLoadResult; any other result type
               // prints the placeholder.
               Console.WriteLine((loaded as FullXmlLoadResult)?.ConfigurationXml ?? "(no configuration)");
               break;
            case "picker":
               if (!Connect()) return 1;
               // PAGES defaults to 1.
               Picker(integrator, Arg(1), int.Parse(Arg(2) ?? "1"), options.TryGetValue("filter", out string filter) ? filter : null);
               break;
            case "config":
               if (!Connect()) return 1;
               // The "NUMBER:TYPE" key is passed exactly as typed.
               Console.WriteLine(integrator.GetConfigurationXml(Arg(1)));
               break;
            case "context":
               if (!Connect()) return 1;
               WebIntegratorContext ctx = integrator.AcquireContext();
               Console.WriteLine("UserId: " + ctx.UserId);
               Console.WriteLine("UserAccess: " + ctx.UserAccess);
               Console.WriteLine("Securables: " + string.Join(", ", ctx.Securables));
               // Parsing and re-printing the XML context indents it; text that is not well-formed
               // XML throws and ends up at the "Failed:" line.
               Console.WriteLine(XElement.Parse(ctx.XmlContext));
               break;
            case "role":
               if (!Connect()) return 1;
               // First throws when no function named AxIsUserInRole is built, and that exception
               // is reported by Main. The roles are every word from index 3 on.
               var function = integrator.AcquireContext().CustomFunctionBuilder.CreateFunctions().First(f => f.Name == "AxIsUserInRole");
               Console.WriteLine($"AxIsUserInRole({string.Join(", ", words.Skip(3))}): {function.Evaluate(words.Skip(3).ToArray<object>())}");
               break;
            case "save":
               SaveResult saved = integrator.Save(new SaveParameters { ConnectParameters = Connection(), ConfigurationXml = File.ReadAllText(Arg(3)), SaveContext = SaveContextOf(4) });
               Console.WriteLine("Saved: " + saved.Succeeded);
               break;
            case "save-ax":
               if (!Connect()) return 1;
               // The configuration is staged in the user state, because SaveAxConfiguration takes
               // only flags. It is marked as in progress, and the save context is set from words 4
               // and 5.
               UserState state = UserState.Get(true);
               state.CompatEngineGraph.XmlConfiguration = File.ReadAllText(Arg(3));
               state.CompatEngineGraph.IsConfigurationInProgress = true;
               state.SaveContext = SaveContextOf(4);
               // FLAGS is word 6, so LINEITEM and SAVETYPE must be given to reach it. Enum.Parse
               // also accepts a comma-separated list such as "UpdateExisting, CreateXmlIfNeeded".
               foreach (var record in integrator.SaveAxConfiguration(Arg(6) == null ? DefaultFlags() : (SaveProcessFlags)Enum.Parse(typeof(SaveProcessFlags), Arg(6))))
                  Console.WriteLine("Processed: " + record);
               break;
            case "boms":
               if (!Connect()) return 1;
               foreach (var info in integrator.GetAssemblyItems()) Console.WriteLine($"Assembly {info.ItemId} ({info.Name}) record {info.Rid}, line {info.ConfigLineNo}");
               break;
            case "create-boms":
               if (!Connect()) return 1;
               // The assemblies are read again here and passed straight to CreateBomRoutes; each
               // response is printed with its item id.
               foreach (var response in integrator.CreateBomRoutes(integrator.GetAssemblyItems())) Console.WriteLine($"{response.ItemId}: {response.Result}");
               break;
            default:
               Console.WriteLine(Usage);
               return 2;
         }
      }
      return 0;
   }

   /// <summary>The flags that each version reads to update an existing document.</summary>
   private static SaveProcessFlags DefaultFlags()
   {
      // AX2009 and AX2012 each get UpdateExisting with one extra flag. Every other version, AX7
      // included, gets CompleteAxRecord | CreateBOMRoutes.
      switch (AxSettings.AxVersion)
      {
         case MSAxVersion.AX2009: return SaveProcessFlags.UpdateExisting | SaveProcessFlags.ValidateBomAndRoutes;
         case MSAxVersion.AX2012: return SaveProcessFlags.UpdateExisting | SaveProcessFlags.CreateXmlIfNeeded;
         default: return SaveProcessFlags.CompleteAxRecord | SaveProcessFlags.CreateBOMRoutes;
      }
   }

   /// <summary>Pages through the picker as the host does, with the entity's columns and sort from the default picker XML.</summary>
   private static void Picker(MSAxIntegrator integrator, string entityType, int pages, string filter)
   {
      // Expects entity elements with a name attribute, each holding columns/column names and
      // sortOrder/column entries, plus a rowsPerPage element. First throws for an unknown entity
      // type, and a missing columns or sortOrder element throws NullReferenceException.
      XElement picker = XElement.Parse(integrator.GetDefaultConfigPickerXml());
      XElement entity = picker.Descendants("entity").First(e => (string)e.Attribute("name") == entityType);
      var columns = entity.Element("columns").Elements("column").Select(c => new Column((string)c.Attribute("name"))).ToList();
      // A dir of "D" sorts descending; any other value, or no dir, sorts ascending. Select is
      // deferred, so this sequence is built each time it is enumerated.
      var sort = entity.Element("sortOrder").Elements("column").Select(c => new Sort(c.Value, (string)c.Attribute("dir") == "D" ? SortDirection.Descending : SortDirection.Ascending));
      // The explicit conversion parses the element's text as an int and throws when it is not one.
      int rowsPerPage = (int)picker.Descendants("rowsPerPage").First();
      Filter criteria = null;
      if (filter != null)
      {
         criteria = new Filter();
         // The filter text is matched against the first picker column only; "--filter 0001" gives
         // Condition(columns[0].Name, "0001").
         criteria.Conditions.Add(new Condition(columns[0].Name, filter));
      }

      // The paging token from each response is sent with the next page's query; page 1 sends null.
      object token = null;
      for (int page = 1; page <= pages; page++)
      {
         SimpleQueryResponse response = integrator.RetrieveConfigurableEntityRows(new SimpleQuery(entityType, columns, criteria, sort, page, rowsPerPage, token));
         // A null response stops paging early, even when fewer pages than requested have been
         // read.
         if (response == null) { Console.WriteLine("No response."); return; }
         token = response.PagingToken;
         Console.WriteLine($"Page {page}: {response.Data.Rows.Count} rows, more data: {response.MoreDataExists}");
         foreach (DataRow row in response.Data.Rows) Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
      }
   }
}
