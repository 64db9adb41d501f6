// Stand-in for the maker's web client and credentials: real HTTP with HttpClient and JSON with
// Newtonsoft. The Azure sign-in credential is a sign-in stand-in that issues an unsigned JWT
// whose unique_name is the user name, with no network.
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renlerio.MPC.Common.Network.WebClients.Authentication;

namespace Renlerio.Core.Network.Security
{
   public interface IAuthCredential
   {
      bool IsValid { get; }
      bool IsDefault { get; }
   }

   public interface IAuthUserNamePasswordCredential : IAuthCredential
   {
      string UserName { get; }
      string Password { get; }
   }

   public class UserNamePasswordCredential : IAuthUserNamePasswordCredential
   {
      public UserNamePasswordCredential(string userName, string password) { UserName = userName; Password = password; }
      public string UserName { get; }
      public string Password { get; }
      public bool IsValid => !string.IsNullOrEmpty(UserName);
      public bool IsDefault => false;
   }

   public class AuthTokenCredential : IAuthCredential
   {
      public AuthTokenCredential(string token) { Token = token; }
      public string Token { get; }
      public bool IsValid => !string.IsNullOrEmpty(Token);
      public bool IsDefault => false;
   }

   /// <summary>Sign-in stand-in: the token it acquires is an unsigned JWT naming the user.</summary>
   public class AzurePublicClientUserNamePasswordCredential : UserNamePasswordCredential
   {
      public AzurePublicClientUserNamePasswordCredential(string clientId, Uri authority, string userName, string password)
         : base(userName, password)
      {
         ClientId = clientId;
         Authority = authority;
      }

      public string ClientId { get; }
      public Uri Authority { get; }

      public string AcquireToken() => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
         Authority.ToString(), ClientId, new[] { new Claim("unique_name", UserName) }, null, DateTime.UtcNow.AddHours(1)));
   }
}

namespace Renlerio.MPC.Common.Network.WebClients.Authentication
{
   public class BearerTokenAuthStrategy
   {
      private readonly Func<string> _header;
      public BearerTokenAuthStrategy(Func<string> header) { _header = header; }

      public void Apply(HttpRequestMessage request)
      {
         string header = _header();
         if (string.IsNullOrEmpty(header)) return;
         request.Headers.TryAddWithoutValidation("Authorization", header.StartsWith("Bearer ") ? header : "Bearer " + header);
      }
   }
}

namespace Renlerio.MPC.Common.Network.WebClients.OData
{
   public class EntitySetResponse<T>
   {
      [JsonProperty("value")] public List<T> Values { get; set; } = new List<T>();
      [JsonProperty("@odata.nextLink")] public Uri NextPage { get; set; }
   }
}

namespace Renlerio.MPC.Common.Network.WebClients
{
   public class WebApiException : Exception
   {
      public WebApiException(HttpStatusCode status, string message) : base($"{(int)status} {status}: {message}") { }
   }

   /// <summary>A relative or absolute address with query parameters added one by one.</summary>
   public class FluentUri
   {
      private readonly string _path;
      private readonly List<string> _parameters = new List<string>();

      public FluentUri(string path) { _path = path; }

      public FluentUri AddParameter(string name, string value)
      {
         _parameters.Add(name + "=" + Uri.EscapeDataString(value));
         return this;
      }

      public override string ToString() =>
         _parameters.Count == 0 ? _path : _path + (_path.Contains("?") ? "&" : "?") + string.Join("&", _parameters);
   }

   public class WebApiClientOptions
   {
      public WebApiClientOptions(Uri baseUri, HttpMessageHandler handler, int maxConcurrentExecutions)
      {
         BaseUri = baseUri; Handler = handler;
      }

      public Uri BaseUri { get; }
      public HttpMessageHandler Handler { get; }
   }

   public interface IExecutionPlan
   {
      void Execute(WebApiClient client);
   }

   /// <summary>One request; Completion holds the JSON answer read as T, or default(T) for no content or an expected error code.</summary>
   public class ExecutionPlan<T> : IExecutionPlan
   {
      private readonly TaskCompletionSource<T> _completion = new TaskCompletionSource<T>();

      public ExecutionPlan(HttpMethod method, FluentUri uri, JToken body = null) { Method = method; Uri = uri; Body = body; }

      public HttpMethod Method { get; }
      public FluentUri Uri { get; }
      public JToken Body { get; }
      public List<ValueTuple<string, string>> Headers { get; } = new List<ValueTuple<string, string>>();
      public HttpStatusCode[] ExpectedCodes { get; set; }
      public Task<T> Completion => _completion.Task;

      public void Execute(WebApiClient client)
      {
         try
         {
            using (var request = new HttpRequestMessage(Method, new Uri(client.Options.BaseUri, Uri.ToString())))
            {
               foreach (var (name, value) in Headers) request.Headers.TryAddWithoutValidation(name, value);
               if (Body != null) request.Content = new StringContent(Body.ToString(Formatting.None), Encoding.UTF8, "application/json");
               client.Authentication?.Apply(request);

               using (HttpResponseMessage response = client.Http.SendAsync(request).Result)
               {
                  string text = response.Content.ReadAsStringAsync().Result;
                  bool expected = ExpectedCodes?.Contains(response.StatusCode) ?? response.IsSuccessStatusCode;
                  if (!expected) throw new WebApiException(response.StatusCode, $"{Method} {request.RequestUri}: {text}");
                  _completion.SetResult(response.IsSuccessStatusCode && text.Length > 0 ? Read(text) : default(T));
               }
            }
         }
         catch (Exception e)
         {
            _completion.TrySetException(e is AggregateException a ? a.InnerException : e);
         }
      }

      private static T Read(string text)
      {
         var reader = new JsonTextReader(new System.IO.StringReader(text)) { FloatParseHandling = FloatParseHandling.Decimal, DateParseHandling = DateParseHandling.None };
         return JsonSerializer.CreateDefault().Deserialize<T>(reader);
      }
   }

   /// <summary>A batch of plans; this stand-in runs its parts one by one.</summary>
   public class MultipartExecutionPlan : IExecutionPlan
   {
      private readonly List<IExecutionPlan> _parts;
      private readonly TaskCompletionSource<bool> _completion = new TaskCompletionSource<bool>();

      public MultipartExecutionPlan(FluentUri batchUri, string boundary, IEnumerable<IExecutionPlan> parts) { _parts = parts.ToList(); }

      public Task Completion => _completion.Task;

      public void Execute(WebApiClient client)
      {
         foreach (IExecutionPlan part in _parts) part.Execute(client);
         _completion.SetResult(true);
      }
   }

   public class WebApiClient : IDisposable
   {
      public WebApiClient(WebApiClientOptions options, BearerTokenAuthStrategy authentication)
      {
         Options = options;
         Authentication = authentication;
         Http = options.Handler == null ? new HttpClient() : new HttpClient(options.Handler);
      }

      public WebApiClientOptions Options { get; }
      public BearerTokenAuthStrategy Authentication { get; }
      internal HttpClient Http { get; }

      public void Execute(IExecutionPlan plan) => plan.Execute(this);
      public void Dispose() => Http.Dispose();
   }
}
