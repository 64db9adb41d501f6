// Test helpers: the AX stand-in on a free loopback port, the integrator's settings for a version,
// the integrator and its connect parameters as the host makes them, and direct reads from the stand-in.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Renlerio.Common.Utility;
using Renlerio.Core.Network.Security;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MPC.Common.StateManagement;
using Renlerio.MSAx.Core;
using Renlerio.MSAx.Core.Config;
using Renlerio.MSAx.Web.Integrator;
using Xunit;

// AxSettings, PropertyCache, AxCache and UserState are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
   /// <summary>stubs/AxServer under mono on a free loopback port, seeded from a fresh copy of ax-data.json.</summary>
   public sealed class AxServerFixture : IDisposable
   {
      private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
      private readonly Process _process;
      private readonly string _dataFile = Path.GetTempFileName();
      private static readonly HttpClient Http = new HttpClient();

      public AxServerFixture()
      {
         File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ax-data.json"), _dataFile, true);
         var probe = new TcpListener(IPAddress.Loopback, 0);
         probe.Start();
         Port = ((IPEndPoint)probe.LocalEndpoint).Port;
         probe.Stop();

         string exe = Path.Combine(Root, "stubs", "AxServer", "bin", "Debug", "net48", "AxServer.exe");
         _process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Port} \"{_dataFile}\"")
         {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
         });
         _process.ErrorDataReceived += (s, e) => { };
         _process.BeginErrorReadLine();
         var started = _process.StandardOutput.ReadLineAsync();
         if (!started.Wait(TimeSpan.FromSeconds(20)) || started.Result == null || !started.Result.Contains("listening"))
         {
            Dispose();
            throw new InvalidOperationException("The AX stand-in did not start: " + exe);
         }
      }

      public int Port { get; }

      /// <summary>GET data/PATH from the stand-in, e.g. "SalesOrderLines?$filter=SalesOrderNumber eq 'SO-0001'".</summary>
      public JObject Get(string path) =>
         JObject.Parse(Http.GetStringAsync($"http://localhost:{Port}/data/{path}").Result);

      /// <summary>The "value" rows of an entity-set query.</summary>
      public List<JObject> Rows(string path) => Get(path)["value"].Children<JObject>().ToList();

      public void Dispose()
      {
         try { if (!_process.HasExited) { _process.Kill(); _process.WaitForExit(5000); } } catch (InvalidOperationException) { }
         _process.Dispose();
         File.Delete(_dataFile);
      }
   }

   /// <summary>A test class that needs AX: a fresh stand-in per test, and integrators made as the host makes them.</summary>
   public abstract class AxTest : IDisposable
   {
      private readonly List<IDisposable> _integrators = new List<IDisposable>();
      protected readonly AxServerFixture Ax = new AxServerFixture();

      /// <summary>Points the integrator's settings at the stand-in for the version, and clears the static state.</summary>
      protected void UseAx(MSAxVersion version, string hcmWorkerId = "", AxLineNumberBehavior lines = AxLineNumberBehavior.RewriteLineNumbers)
      {
         AxSettings.AxVersion = version;
         AxSettings.WebServiceServer = "localhost";
         AxSettings.WebServicePort = Ax.Port;
         AxSettings.HcmWorkerId = hcmWorkerId;
         AxSettings.AxLineNumberBehavior = lines;
         AxCache.HcmWorkerIds.Clear();
         PropertyCache.Init();
         typeof(UserState).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, null);
      }

      /// <summary>The AX2009 company approves BOMs and makes no user lookup, so it needs a worker setting.</summary>
      protected void UseAxForAdmin(MSAxVersion version) => UseAx(version, version == MSAxVersion.AX2009 ? "000123" : "");

      protected MSAxIntegrator NewIntegrator(WebIntegratorExecutionContext context = null)
      {
         var integrator = new MSAxIntegrator(context ?? new WebIntegratorExecutionContext());
         _integrators.Add(integrator);
         return integrator;
      }

      protected static AxConnectParameters Connection(MSAxConfigurableType type = MSAxConfigurableType.None, string id = null, string user = null) =>
         new AxConnectParameters
         {
            Company = "usmf",
            EntityType = type,
            EntityId = id,
            AuthCredentials = new UserNamePasswordCredential(user ?? (AxSettings.AxVersion == MSAxVersion.AX7 ? "admin@contoso.com" : "admin"), "secret")
         };

      /// <summary>A configuration XML file copied beside the tests from example/.</summary>
      protected static string ConfigXml(string file) => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file));

      /// <summary>An integrator connected to the document (or to none), as the host connects it.</summary>
      protected MSAxIntegrator Connected(MSAxConfigurableType type = MSAxConfigurableType.None, string id = null, WebIntegratorExecutionContext context = null)
      {
         MSAxIntegrator integrator = NewIntegrator(context);
         Assert.True(integrator.Connect(Connection(type, id)), "Connect");
         return integrator;
      }

      public void Dispose()
      {
         foreach (IDisposable integrator in _integrators) integrator.Dispose();
         Ax.Dispose();
      }
   }
}
