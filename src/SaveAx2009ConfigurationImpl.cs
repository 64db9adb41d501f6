/*
 * Writes one configured line of a sales order or quotation back to AX. Save loads the
 * configuration XML, fetches the existing sales entity or builds a default one, and merges that
 * entity's lines with lines rebuilt from the configuration. It then renumbers and prunes those
 * lines, fills header defaults and host-header mapped properties, optionally runs the BOM/route
 * worker, and saves the header. The private helpers run only from Save, in that order, and share
 * state through the service context: AxLineItemId, ExistingLines and AxDataBridge. Extension hooks
 * run around the save: BeforeSaveToAx can abort it, and AfterSaveToAx runs in the finally block
 * whether Save returns or throws.
 */
using Renlerio.Common.Utility;
using Renlerio.Core.Utility;
using Renlerio.Core.Utility.Collections;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MPC.Common.Integration.MSAx.Configuration;
using Renlerio.MPC.Common.Integration.MSAx.Service.DataContracts;
using Renlerio.MPC.Common.Integration.PropertyMappings.Objects;
using Renlerio.MPC.Utilities.DynamicServiceProxy;
using Renlerio.MSAx.Core;
using Renlerio.MSAx.Core.Config;
using Renlerio.MSAx.Core.Entities;
using Renlerio.MSAx.Core.Sdk;
using Renlerio.MSAx.Core.Sdk.Ax2009;
using Renlerio.MSAx.Core.Workers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Renlerio.MSAx.Web.Integrator
{
  internal class SaveAx2009ConfigurationImpl
  {
    private readonly IDynamicServiceContext _dynamicServiceContext;
    private readonly string _xmlConfiguration;
    /// <summary>
    /// Stays null until Save builds it just before the BeforeSaveToAx hook, so AfterSaveToAx gets
    /// null after an early return or a throw before that point.
    /// </summary>
    private AxContext _axContext;
    internal const string STEP_SAVING_CONFIG = "Saving configuration to AX.";
    internal const string STEP_SAVED_CONFIG = "Saved configuration to AX.";
    internal const string STEP_SAVE_CONFIG_FAILED = "Failed to save configuration to AX.";
    /// <summary>
    /// The {0} placeholder in this and the next message is filled with the entity type of
    /// EntityIdentifier.
    /// </summary>
    internal const string STEP_SAVING_HEADER = "Updating {0} in AX.";
    internal const string STEP_SAVED_HEADER = "Updated {0} in AX.";
    /// <summary>
    /// The DATA group captures the opening tag through the first closing tag, both included, so it
    /// parses as a one-root XML fragment; the lazy quantifier stops at the first closing tag, and
    /// [\r\n] lets the match span lines because "." excludes newlines here; the match is
    /// case-sensitive and needs the exact opening tag "&lt;hostheader&gt;", with no attributes.
    /// </summary>
    private static readonly Regex _regHostHeader = new Regex("(?'DATA'(?:<hostheader>(?:.|[\r\n])*?)</hostheader>)", RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace);

    public SaveAx2009ConfigurationImpl(IDynamicServiceContext dynamicServiceContext, string xmlConfiguration)
    {
      this._dynamicServiceContext = dynamicServiceContext;
      this._xmlConfiguration = xmlConfiguration;
    }

    internal IDynamicServiceContext DynamicServiceContext
    {
      get
      {
        return this._dynamicServiceContext;
      }
    }

    internal AxEntityIdentifier EntityIdentifier
    {
      get
      {
        return this.DynamicServiceContext.EntityIdentifier;
      }
    }

    internal IAxCompanySettings CompanySettings
    {
      get
      {
        return this.DynamicServiceContext.CompanySettings;
      }
    }

    internal bool Save()
    {
      bool flag = false;
      try
      {
        // The configuration line to save is picked by the SaveContext's line item id.
        ConfigEntity configEntity = new ConfigEntity(this._xmlConfiguration, true);
        ConfigLine configLine = configEntity[this.DynamicServiceContext.SaveContext.LineItemId];
        // AX lines that belong to this configuration carry Exp_linenumber equal to LineItemId + 1;
        // for example, LineItemId 0 matches AX lines whose Exp_linenumber is 1. Every filter below
        // compares against this value.
        this.DynamicServiceContext.AxLineItemId = this.DynamicServiceContext.SaveContext.LineItemId + 1;
        MSAxEntity salesEntity = (MSAxEntity) null;
        // With UpdateExisting the entity is loaded by id; otherwise a default sales order is
        // created and its line collection is emptied.
        if (this.DynamicServiceContext.ProcessFlags.HasFlag((Enum) SaveProcessFlags.UpdateExisting))
          salesEntity = AxUtility.GetEntityById(this.DynamicServiceContext, this.EntityIdentifier.Id);
        else
        {
          salesEntity = AxProxiesManager.GetDefaultEntityInstance(this.DynamicServiceContext, MSAxConfigurableType.SalesOrder);
          ((DynamicEntity) salesEntity).MakeValueEmptyInstance(this.DynamicServiceContext.AxDataBridge.LineItemPropertyName);
        }
        if (salesEntity == null)
          throw new ArgumentException(string.Format("Entity: {0} with Id: {1} could not be found.", (object) this.EntityIdentifier.Type, (object) this.EntityIdentifier.Id));
        ((DynamicEntity) salesEntity).SetValue("action", (object) "update", true);
        this.DynamicServiceContext.AxDataBridge.SalesEntityType = ((DynamicEntity) salesEntity).ConcreteType;
        List<MSAxEntity> msAxDynamicValueList = salesEntity.GetMSAxDynamicValueList(this.DynamicServiceContext.AxDataBridge.LineItemPropertyName);
        List<MSAxEntity> collection = new List<MSAxEntity>();
        if (msAxDynamicValueList != null && msAxDynamicValueList.Count > 0)
        {
          // Sorting by LineNum fixes the order of the existing lines before they are split into
          // this configuration's lines and all other lines.
          msAxDynamicValueList = msAxDynamicValueList.OrderBy<MSAxEntity, object>((Func<MSAxEntity, object>) (a => ((DynamicEntity) a).Properties["LineNum"])).ToList<MSAxEntity>();
          // Lines with a null Exp_linenumber never match, because HasValue must be true; the
          // matching lines are then marked for deletion.
          this.DynamicServiceContext.ExistingLines = (IEnumerable<MSAxEntity>) msAxDynamicValueList.Where<MSAxEntity>((Func<MSAxEntity, bool>) (q =>
          {
            int? nullable = (int?) ((DynamicEntity) q).Properties["Exp_linenumber"];
            int axLineItemId = this.DynamicServiceContext.AxLineItemId;
            return nullable.GetValueOrDefault() == axLineItemId & nullable.HasValue;
          })).ToList<MSAxEntity>();
          if (this.DynamicServiceContext.ExistingLines != null)
          {
            foreach (MSAxEntity msAxEntity in this.DynamicServiceContext.ExistingLines)
              ((DynamicEntity) msAxEntity).SetValue("action", (object) "delete", true);
          }
          // Lines from other configurations, and lines with no Exp_linenumber, are carried over
          // untouched as the base of the merged list.
          collection.AddRange((IEnumerable<MSAxEntity>) msAxDynamicValueList.Where<MSAxEntity>((Func<MSAxEntity, bool>) (q =>
          {
            int? nullable = (int?) ((DynamicEntity) q).Properties["Exp_linenumber"];
            int axLineItemId = this.DynamicServiceContext.AxLineItemId;
            return !(nullable.GetValueOrDefault() == axLineItemId & nullable.HasValue);
          })));
        }
        else
          this.DynamicServiceContext.ExistingLines = (IEnumerable<MSAxEntity>) new List<MSAxEntity>();
        // Outside Preview, an update stores the configuration XML first. A draft line, or a
        // ConfigurationOnly save, stops here with true, so its sales lines are never touched.
        if (this.DynamicServiceContext.SaveContext.SaveType != SaveType.Preview && this.DynamicServiceContext.ProcessFlags.HasFlag((Enum) SaveProcessFlags.UpdateExisting))
        {
          this.saveConfigurationToAx(this._xmlConfiguration, this.DynamicServiceContext.SaveContext.SaveType);
          if (configLine.IsDraft || this.DynamicServiceContext.SaveContext.SaveType == SaveType.ConfigurationOnly)
            return true;
        }
        Log.WriteDiagIf(1, "Converting to AX Configuration.");
        AxConfiguration axConfiguration = new AxConfiguration(this.DynamicServiceContext, configLine);
        Log.WriteDiagIf(1, "Done Converting to AX Configuration.");
        Log.WriteDiagIf(1, "Validate items (products) exist");
        ItemHelper.VerifyItemsExist(this.DynamicServiceContext, axConfiguration.Items);
        Log.WriteDiagIf(1, "Done validating items (products) exist");
        Log.WriteDiagIf(1, "Updating sales lines.");
        SalesLineWorker salesLineWorker = new SalesLineWorker(this.DynamicServiceContext);
        // UpdateAxSalesLines fills NewLine on the sales lines; each NewLine not already in the
        // list is added to the merged list next.
        salesLineWorker.UpdateAxSalesLines(axConfiguration);
        foreach (AxSalesLine axSalesLine in axConfiguration.SalesLines)
        {
          if (axSalesLine.NewLine != null && !collection.Contains(axSalesLine.NewLine))
            collection.Add(axSalesLine.NewLine);
        }
        // The delete-marked old lines are appended so that AX receives their deletions; the
        // Contains check keeps an entity from being added twice.
        foreach (MSAxEntity msAxEntity in this.DynamicServiceContext.ExistingLines)
        {
          if (!collection.Contains(msAxEntity))
            collection.Add(msAxEntity);
        }
        // A null Exp_linenumber sorts as 0, which places such lines first.
        IOrderedEnumerable<MSAxEntity> source = collection.OrderBy<MSAxEntity, object>((Func<MSAxEntity, object>) (d => ((DynamicEntity) d).Properties["Exp_linenumber"] ?? (object) 0));
        List<MSAxEntity> detailLines = source.ToList<MSAxEntity>();
        // Renumbering runs on the full merged list before cleanupUnchangedItems narrows it to the
        // lines sent to AX.
        this.updateLineNumbers(detailLines);
        List<MSAxEntity> items = this.cleanupUnchangedItems(detailLines);
        salesEntity.SetMSAxDynamicValueList(this.DynamicServiceContext.AxDataBridge.LineItemPropertyName, items);
        this.markHeaderCollectionsForUpdate(salesEntity);
        if (this.EntityIdentifier.Type == MSAxConfigurableType.SalesOrder)
        {
          string defaultValue = this.CompanySettings.GetDefaultValue(MSAxConfigurableType.SalesOrder, "InventSiteId");
          string str = this.CompanySettings.GetDefaultValue(MSAxConfigurableType.SalesOrder, "PurchOrderFormNum");
          // PurchOrderFormNum is filled only when the entity has the property, its value is empty
          // and the company default is non-empty. InventSiteId, in contrast, is overwritten with
          // the company default unconditionally.
          if (((DynamicEntity) salesEntity).Properties.Contains("PurchOrderFormNum") && string.IsNullOrEmpty(((DynamicEntity) salesEntity).Properties["PurchOrderFormNum"].SafeToString()) && !string.IsNullOrEmpty(str))
            ((DynamicEntity) salesEntity).Properties["PurchOrderFormNum"] = (object) str;
          ((DynamicEntity) salesEntity).Properties["InventSiteId"] = (object) defaultValue;
          CaseInsensitiveDictionary<string> headerMappedProperties = this.getHeaderMappedProperties(MSAxConfigurableType.SalesOrder, this._xmlConfiguration);
          AxMappedPropertyRegistry.SetDynamicMappedProperties((DynamicEntity) salesEntity, headerMappedProperties);
        }
        else
        {
          string defaultValue = this.CompanySettings.GetDefaultValue(MSAxConfigurableType.SalesQuotation, "InventSiteId");
          ((DynamicEntity) salesEntity).Properties["InventSiteId"] = (object) defaultValue;
          CaseInsensitiveDictionary<string> headerMappedProperties = this.getHeaderMappedProperties(MSAxConfigurableType.SalesQuotation, this._xmlConfiguration);
          AxMappedPropertyRegistry.SetDynamicMappedProperties((DynamicEntity) salesEntity, headerMappedProperties);
        }
        Log.WriteDiagIf(1, "Done updating sales lines.");
        // Because && binds tighter than ||, TryCreateCoilReels alone triggers the BOM/route step,
        // even in Preview; ValidateBomAndRoutes triggers it only outside Preview.
        if (this.DynamicServiceContext.SaveContext.SaveType != SaveType.Preview && this.DynamicServiceContext.ProcessFlags.HasFlag((Enum) SaveProcessFlags.ValidateBomAndRoutes) || this.DynamicServiceContext.ProcessFlags.HasFlag((Enum) SaveProcessFlags.TryCreateCoilReels))
        {
          Log.WriteDiagIf(1, "Checking BOM/Routes");
          SalesLineBomRouteWorker bomRouteWorker = new SalesLineBomRouteWorker(this.DynamicServiceContext);
          axConfiguration.ApplySalesLinesToAssemblies(this.DynamicServiceContext);
          bomRouteWorker.PrepareAssemblies(axConfiguration, true);
          bomRouteWorker.Create(true);
          Log.WriteDiagIf(1, "Done checking BOM/Routes");
        }
        this._axContext = new AxContext(this._dynamicServiceContext, salesEntity);
        this._axContext.DynamicServiceContext = this._dynamicServiceContext;
        // The hook receives the flag by ref; a hook that sets it to true stops the save, and Save
        // returns false.
        AxIntegratorExtensionUtility.BeforeSaveToAx(this._dynamicServiceContext, this._axContext, this._xmlConfiguration, ref flag);
        if (flag)
        {
          Log.WriteDiagIf(1, "Save aborted by custom extension (BeforeSaveToAx).");
          return false;
        }
        // The header is written to AX only when UpdateExisting is set; otherwise Save returns true
        // after preparing the entity.
        if (this.DynamicServiceContext.ProcessFlags.HasFlag((Enum) SaveProcessFlags.UpdateExisting))
        {
          this._dynamicServiceContext.ExecutionContext.MessageChannels.ClientStep((Func<string>) (() => string.Format(STEP_SAVING_HEADER, (object) this.EntityIdentifier.Type)));
          AxUtility.SaveEntity(this.DynamicServiceContext, salesEntity);
          this._dynamicServiceContext.ExecutionContext.MessageChannels.ClientStep((Func<string>) (() => string.Format(STEP_SAVED_HEADER, (object) this.EntityIdentifier.Type)));
          this.DynamicServiceContext.AddProcessedRecord(salesEntity, this.EntityIdentifier.Id, ExpAxResultType.SalesHeader, true, (string) null);
          // In Preview the configuration XML was not stored at the start of Save, so it is stored
          // here, after the header save.
          if (this.DynamicServiceContext.SaveContext.SaveType == SaveType.Preview)
            this.saveConfigurationToAx(this._xmlConfiguration, this.DynamicServiceContext.SaveContext.SaveType);
        }
        return true;
      }
      finally
      {
        // Receives the abort flag, which is false on every path except an abort by the hook.
        AxIntegratorExtensionUtility.AfterSaveToAx(this._dynamicServiceContext, this._axContext, this._xmlConfiguration, flag);
      }
    }

    /// <summary>
    /// Sets the action "update" on the DocuRefHeader collection when the entity has that property
    /// and its list is non-null; otherwise it does nothing.
    /// </summary>
    private void markHeaderCollectionsForUpdate(MSAxEntity salesEntity)
    {
      if (!((DynamicEntity) salesEntity).Properties.Contains("DocuRefHeader"))
        return;
      List<DynamicEntity> dynamicValueList = ((DynamicEntity) salesEntity).GetDynamicValueList("DocuRefHeader");
      if (dynamicValueList == null)
        return;
      dynamicValueList.SetAction("update");
    }

    /// <summary>
    /// Keeps a line if its Exp_linenumber equals AxLineItemId or its LineNum property state is New;
    /// all other lines are left out of the returned list. For example, with AxLineItemId 2: a line
    /// with Exp 2 marked delete is kept and its child records are cleared; a line with Exp 1 whose
    /// LineNum is New is kept, set to update and cleared; a line with Exp 1 whose LineNum is not
    /// New is dropped.
    /// </summary>
    private List<MSAxEntity> cleanupUnchangedItems(List<MSAxEntity> items)
    {
      List<MSAxEntity> list = items.Where<MSAxEntity>((Func<MSAxEntity, bool>) (q =>
      {
        int? nullable = (int?) ((DynamicEntity) q).Properties["Exp_linenumber"];
        int axLineItemId = this.DynamicServiceContext.AxLineItemId;
        return nullable.GetValueOrDefault() == axLineItemId & nullable.HasValue || ((DynamicEntity) q).Properties.GetProperty("LineNum").State == DynamicPropertyState.New;
      })).ToList<MSAxEntity>();
      foreach (MSAxEntity msAxEntity in list)
      {
        if (((object) ((DynamicEntity) msAxEntity).GetValue("action")).ToString().AreEqual("delete"))
        {
          this.clearChildLineItemRecords(msAxEntity);
        }
        else
        {
          // Lines of this configuration that are not deleted keep the action they already have;
          // only lines from other configurations are switched to update.
          int? lineNumber = (int?) ((DynamicEntity) msAxEntity).Properties["Exp_linenumber"];
          int axLineItemId = this.DynamicServiceContext.AxLineItemId;
          if (!(lineNumber.GetValueOrDefault() == axLineItemId & lineNumber.HasValue))
          {
            ((DynamicEntity) msAxEntity).SetValue("action", (object) "update", true);
            this.clearChildLineItemRecords(msAxEntity);
          }
        }
      }
      return list;
    }

    /// <summary>
    /// Nulls the line's child collections before it is sent. LineCarrierAddr is checked with
    /// Contains first because only some entities carry it.
    /// </summary>
    private void clearChildLineItemRecords(DynamicEntity updateItem)
    {
      updateItem.Properties["InventDim"] = (object) null;
      updateItem.Properties["DocuRefLine"] = (object) null;
      updateItem.Properties["MarkupTransLine"] = (object) null;
      if (!updateItem.Properties.Contains("LineCarrierAddr"))
        return;
      updateItem.Properties["LineCarrierAddr"] = (object) null;
    }

    /// <summary>
    /// Sends client step messages around the data bridge call; on failure it reports the failure
    /// and rethrows, so the error still reaches Save's finally block.
    /// </summary>
    private void saveConfigurationToAx(string xmlConfiguration, SaveType saveType)
    {
      try
      {
        this._dynamicServiceContext.ExecutionContext.MessageChannels.ClientStep((Func<string>) (() => "Saving configuration to AX."));
        this.DynamicServiceContext.AxDataBridge.SaveConfigurationXml(xmlConfiguration, saveType);
        this._dynamicServiceContext.ExecutionContext.MessageChannels.ClientStep((Func<string>) (() => "Saved configuration to AX."));
      }
      catch (Exception)
      {
        this._dynamicServiceContext.ExecutionContext.MessageChannels.ClientStep((Func<string>) (() => "Failed to save configuration to AX."));
        throw;
      }
    }

    private void updateLineNumbers(List<MSAxEntity> detailLines)
    {
      // Lines marked for deletion are left out, so they neither get a number nor take one up.
      List<Ax2009LineNumberInfo> lines = detailLines.Where<MSAxEntity>((Func<MSAxEntity, bool>) (d => !d.MarkedForDelete)).Select<MSAxEntity, Ax2009LineNumberInfo>((Func<MSAxEntity, Ax2009LineNumberInfo>) (d => new Ax2009LineNumberInfo(d))).ToList<Ax2009LineNumberInfo>();
      // AxSettings picks the strategy: preserve numbers, preserve nested numbers, or rewrite them
      // for every other setting.
      switch (AxSettings.AxLineNumberBehavior)
      {
        case AxLineNumberBehavior.PreserveLineNumbers:
          LineNumberBehaviorUtility.PreserveLineNumbers<Ax2009LineNumberInfo>(lines, (string) null);
          break;
        case AxLineNumberBehavior.PreserveNestedLineNumbers:
          LineNumberBehaviorUtility.PreserveNestedLineNumbers<Ax2009LineNumberInfo>(lines);
          break;
        default:
          LineNumberBehaviorUtility.RewriteLineNumbers<Ax2009LineNumberInfo>(lines);
          break;
      }
    }

    /// <summary>
    /// Returns an empty dictionary when the configuration has no hostheader element. Otherwise it
    /// looks up mappings using the AX entity type name and a usage type: "ProjectQuote" for project
    /// types, empty for all other types.
    /// </summary>
    private CaseInsensitiveDictionary<string> getHeaderMappedProperties(MSAxConfigurableType entityType, string configXml)
    {
      CaseInsensitiveDictionary<string> props = new CaseInsensitiveDictionary<string>();
      string seriesId = this.DynamicServiceContext.SaveContext.SeriesId;
      string hostHeaderDataFromConfiguration = SaveAx2009ConfigurationImpl.extractHostHeaderDataFromConfiguration(configXml);
      if (!string.IsNullOrEmpty(hostHeaderDataFromConfiguration.Trim()))
      {
        XDocument hostHeaderDoc = XDocument.Parse(hostHeaderDataFromConfiguration);
        string salesType1 = AxProxiesManager.GetEntityType(this.DynamicServiceContext, entityType).Name;
        string usageType1 = string.Empty;
        if (entityType == MSAxConfigurableType.ProjectQuotation || entityType == MSAxConfigurableType.ProjectOrder)
          usageType1 = "ProjectQuote";
        this.getMappings(entityType, props, seriesId, hostHeaderDoc, salesType1, usageType1);
        // Quotation types get a second pass with usage "Quote"; because both passes write into the
        // same dictionary, values from this pass win on shared keys.
        if (entityType == MSAxConfigurableType.SalesQuotation || entityType == MSAxConfigurableType.SalesQuotationTemplate)
          this.getMappings(entityType, props, seriesId, hostHeaderDoc, salesType1, "Quote");
      }
      return props;
    }

    private void getMappings(MSAxConfigurableType entityType, CaseInsensitiveDictionary<string> props, string seriesId, XDocument hostHeaderDoc, string salesType, string usageType)
    {
      foreach (MappedOutboundProp mp in this.DynamicServiceContext.GetMappedPropRegistryForSeries(seriesId).EnumProperties(seriesId, salesType, usageType))
      {
        string usedPropId = mp.GetUsedPropId();
        // Each mapped property is read from a child element of hostheader named after the used
        // property id.
        XElement xelement = ((XNode) hostHeaderDoc).XPathSelectElement("//hostheader/" + usedPropId);
        if (xelement != null)
        {
          Log.WriteDiagIf(1, (Func<string>) (() => string.Format("Found/setting mapped {0} property {1}: {2} = \"{3}\"\r\n", (object) entityType, (object) mp.SourcePropID.GetPropNameOnly(), (object) usedPropId, (object) xelement.Value)), "Found Mapped Prop");
          props[usedPropId] = xelement.Value;
        }
        else if (mp.MissingBehavior == MissingBehavior.UseDefaultValue)
          props[usedPropId] = mp.DefaultValue;
        else if (mp.MissingBehavior == MissingBehavior.ReturnError)
          Log.Write(string.Format("Did not find {0} mapped property value {1} in host header and mapping is set to \"Error\" when missing.", (object) entityType, (object) usedPropId), "Mapped Prop Not Found");
      }
    }

    /// <summary>
    /// Returns an empty string for null input or when no hostheader block matches, so the caller
    /// can call Trim on the result without a null check.
    /// </summary>
    private static string extractHostHeaderDataFromConfiguration(string xml)
    {
      if (xml != null)
      {
        Match match = SaveAx2009ConfigurationImpl._regHostHeader.Match(xml);
        if (match.Success)
          return match.Groups["DATA"].Value;
      }
      return string.Empty;
    }
  }
}
