/*
 * Static settings, each read from its appSettings key with a default when the key is missing or
 * empty. The setters let a host override a value at run time. GetAuthCredentials builds the
 * service-account credential from these values, so it sees any overrides made before it is called.
 */
using System;
using System.Configuration;
using Renlerio.Core.Network.Security;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MSAx.Core.Config;

namespace Renlerio.MSAx.Core
{
   /// <summary>The integrator's settings, one appSettings key per property; each can also be set.</summary>
   public static class AxSettings
   {
      /// <summary>
      /// The initializers run once, when the class is first used; later changes to appSettings are
      /// not seen unless a setter is called.
      /// </summary>
      public static MSAxVersion AxVersion { get; set; } = Read("AxVersion", MSAxVersion.AX7);
      public static string ServerInstance { get; set; } = Read("ServerInstance", "");
      public static string WebServiceServer { get; set; } = Read("WebServiceServer", "localhost");
      public static int WebServicePort { get; set; } = Read("WebServicePort", 80);
      public static int NetTcpEndpointPort { get; set; } = Read("NetTcpEndpointPort", 8201);
      public static bool WebServiceSSLEnabled { get; set; } = Read("WebServiceSSLEnabled", false);
      public static string ServiceUserName { get; set; } = Read("ServiceUserName", "");
      public static string ServicePassword { get; set; } = Read("ServicePassword", "");
      public static string HcmWorkerId { get; set; } = Read("HcmWorkerId", "");
      public static string OAuth_ClientId { get; set; } = Read("OAuth_ClientId", "");
      public static string OAuth_AuthUri { get; set; } = Read("OAuth_AuthUri", "");
      public static AxLineNumberBehavior AxLineNumberBehavior { get; set; } = Read("AxLineNumberBehavior", AxLineNumberBehavior.RewriteLineNumbers);

      /// <summary>The service account: an Azure sign-in for AX7 when OAuth is set up, else user name and password; null when none is set.</summary>
      public static IAuthCredential GetAuthCredentials()
      {
         // Without a service user name there is no credential at all, even when the OAuth values
         // are set.
         if (string.IsNullOrEmpty(ServiceUserName)) return null;
         // The Azure sign-in needs all three: AX7, a client id and an auth URI; otherwise a plain
         // user name and password credential is returned.
         if (AxVersion == MSAxVersion.AX7 && !string.IsNullOrEmpty(OAuth_ClientId) && !string.IsNullOrEmpty(OAuth_AuthUri))
            return new AzurePublicClientUserNamePasswordCredential(OAuth_ClientId, new Uri(OAuth_AuthUri), ServiceUserName, ServicePassword);
         return new UserNamePasswordCredential(ServiceUserName, ServicePassword);
      }

      private static T Read<T>(string key, T defaultValue)
      {
         string value = ConfigurationManager.AppSettings[key];
         if (string.IsNullOrEmpty(value)) return defaultValue;
         // Enum names are matched case-insensitively, so "ax2012" gives AX2012. Other types go
         // through Convert.ChangeType, so "8201" becomes an int and "true" a bool. A value that
         // cannot convert throws during type initialization.
         return typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value, true) : (T)Convert.ChangeType(value, typeof(T));
      }
   }
}
