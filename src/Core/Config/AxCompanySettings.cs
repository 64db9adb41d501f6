/*
 * Reads the company's parameters from its settings entity, fetched once in the constructor:
 * approval flags, the default customer and per-type defaults.
 */
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MPC.Common.Integration.MSAx.Configuration;
using Renlerio.MSAx.Core.Sdk;

namespace Renlerio.MSAx.Core.Config
{
   public enum AxLineNumberBehavior { RewriteLineNumbers, PreserveLineNumbers, PreserveNestedLineNumbers }

   /// <summary>The company's parameters, read once from its ExpCompanySettings record; defaults are kept as "Type_Field".</summary>
   public class AxCompanySettings : IAxCompanySettings
   {
      private readonly MSAxEntity _settings;

      public AxCompanySettings(IDynamicServiceContext context)
      {
         // A company with no settings record throws at construction, and the message names the
         // company.
         _settings = AxProxiesManager.GetEntity(context, MSAxConfigurableType.CompanySettings)
            ?? throw new MSAxIntegratorException($"AX company {context.AxIdentifier.Company.Name} has no settings.");
      }

      /// <summary>
      /// A missing or non-bool value counts as false.
      /// </summary>
      public bool ApproveBoms => _settings.Properties["ApproveBoms"] as bool? ?? false;
      public bool ApproveRoutes => _settings.Properties["ApproveRoutes"] as bool? ?? false;
      public string DefaultCustomer => _settings.Properties["DefaultCustomerAccount"] as string;

      /// <summary>
      /// The key is the type name and the field joined by "_": SalesOrder with "CustomerAccount"
      /// reads "SalesOrder_CustomerAccount". A non-string value yields null.
      /// </summary>
      public string GetDefaultValue(MSAxConfigurableType type, string fieldName) => _settings.Properties[type + "_" + fieldName] as string;
      public string GetSetting(MSAxConfigurableType type, string key) => GetDefaultValue(type, key);
   }
}
