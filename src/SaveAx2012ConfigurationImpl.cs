using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using Renlerio.Common.Utility;
using Renlerio.Core.Utility;
using Renlerio.Core.Utility.Collections;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MPC.Common.Integration.MSAx.Configuration;
using Renlerio.MPC.Common.Integration.MSAx.Service.DataContracts;
using Renlerio.MPC.Common.Integration.PropertyMappings.Objects;
using Renlerio.MSAx.Core;
using Renlerio.MSAx.Core.Config;
using Renlerio.MSAx.Core.Entities;
using Renlerio.MSAx.Core.Sdk;
using Renlerio.MSAx.Core.Sdk.Ax2012;
using Renlerio.MSAx.Core.Workers;
using Renlerio.MSAx.Web.WebsiteUtilities;
using Renlerio.MPC.Utilities.DynamicServiceProxy;

namespace Renlerio.MSAx.Web.Integrator
{
    internal class SaveAx2012ConfigurationImpl
    {
        /// <summary>
        /// Captures from the first &lt;hostheader&gt; up to the first closing &lt;/hostheader&gt;,
        /// with both tags included, so the result parses as a document with a single hostheader
        /// root. The lazy (?:.|[\r\n])*? also crosses line breaks without Singleline, and a second
        /// hostheader block is never reached.
        /// </summary>
        private static readonly Regex _regHostHeader = new Regex(@"(?'DATA'(?:<hostheader>(?:.|[\r\n])*?)</hostheader>)", (RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace));

        private readonly IDynamicServiceContext _dynamicServiceContext;
        private readonly string _xmlConfiguration;

        private AxContext _axContext;

        internal const string STEP_SAVING_CONFIG = "Saving configuration to AX.";
        internal const string STEP_SAVED_CONFIG = "Saved configuration to AX.";
        internal const string STEP_SAVE_CONFIG_FAILED = "Failed to save configuration to AX.";
        internal const string STEP_SAVING_HEADER = "Updating {0} in AX.";
        internal const string STEP_SAVED_HEADER = "Updated {0} in AX.";

        public SaveAx2012ConfigurationImpl(IDynamicServiceContext dynamicServiceContext, string xmlConfiguration)
        {
            _dynamicServiceContext = dynamicServiceContext;
            _xmlConfiguration = xmlConfiguration;
        }

        internal IDynamicServiceContext DynamicServiceContext
        {
            get { return _dynamicServiceContext; }
        }

        internal AxEntityIdentifier EntityIdentifier
        {
            get { return DynamicServiceContext.EntityIdentifier; }
        }

        internal IAxCompanySettings CompanySettings
        {
            get { return DynamicServiceContext.CompanySettings; }
        }

        internal bool Save()
        {
            bool abortSave = false;
            try
            {
                //Create an instance of the config Entity
                ConfigEntity configEntity = new ConfigEntity(_xmlConfiguration, true);

                //Get pertinent line item
                ConfigLine lineItem = configEntity[DynamicServiceContext.SaveContext.LineItemId];

                // Set AX config ID
                DynamicServiceContext.AxLineItemId = DynamicServiceContext.SaveContext.LineItemId + 1;

                MSAxEntity salesEntity = null;

                // only retrieve the entity by its ID if we are updated existing; otherwise, get a configured default entity instance
                if (DynamicServiceContext.ProcessFlags.HasFlag(SaveProcessFlags.UpdateExisting))
                    salesEntity = AxUtility.GetEntityById(DynamicServiceContext, EntityIdentifier.Id);
                else
                {
                    salesEntity = AxProxiesManager.GetDefaultEntityInstance(DynamicServiceContext, MSAxConfigurableType.SalesQuotation);
                    // A new default entity starts with an emptied line collection, so the only
                    // lines it gets are the ones produced from this configuration.
                    salesEntity.MakeValueEmptyInstance(DynamicServiceContext.AxDataBridge.LineItemPropertyName);
                }

                //Ensure we found the entity
                if (salesEntity == null)
                    throw new ArgumentException(string.Format("Entity: {0} with Id: {1} could not be found.", EntityIdentifier.Type, EntityIdentifier.Id));

                //Update the entity to have an Update action
                salesEntity.SetValue("action", "update", true);
                // Explicitly mark the dynamic entity collections as associated with an action

                salesEntity.GetDynamicValueList("TableDlvAddr").SetAction("update");

                // The Contains guard is needed because GetDynamicValueList is called
                // unconditionally only for TableDlvAddr.
                if (salesEntity.Properties.Contains("TableCarrierAddr")) // this will not exist if it is a purch order; otherwise there will be an element in the collection
                    salesEntity.GetDynamicValueList("TableCarrierAddr").SetAction("update");

                if (salesEntity.Properties.Contains("MarkupTransHeader")) // this will not exist if it is a purch order; otherwise there will be an element in the collection
                    salesEntity.GetDynamicValueList("MarkupTransHeader").SetAction("update");

                // get the entity type to use for save operations
                DynamicServiceContext.AxDataBridge.SalesEntityType = salesEntity.ConcreteType;

                //Get the SalesLine entities for this SalesOrder
                List<MSAxEntity> existingSalesLines = salesEntity.GetMSAxDynamicValueList(DynamicServiceContext.AxDataBridge.LineItemPropertyName);

                List<MSAxEntity> allSalesLines = new List<MSAxEntity>();

                if (existingSalesLines != null && existingSalesLines.Count > 0)
                {
                    //Sort our salesLines based on LineNum
                    existingSalesLines = existingSalesLines.OrderBy(a => a.Properties["LineNum"]).ToList();

                    //Flag just the rows we want to update by finding the salesline that matches our lineItem.Id
                    DynamicServiceContext.ExistingLines = existingSalesLines.Where(q => (int?)q.Properties["Exp_linenumber"] == DynamicServiceContext.AxLineItemId).ToList();

                    if (DynamicServiceContext.ExistingLines != null)
                    {
                        //Update rows that exists in this configuration
                        foreach (MSAxEntity salesLine in DynamicServiceContext.ExistingLines)
                        {
                            salesLine.SetValue("action", "delete", true);
                        }
                    }

                    // Lines of other configurations are carried over unchanged; the current
                    // configuration's old lines are appended only after the new lines.
                    allSalesLines.AddRange(existingSalesLines.Where(q => (int?)q.Properties["Exp_linenumber"] != DynamicServiceContext.AxLineItemId));
                }
                else
                {
                    DynamicServiceContext.ExistingLines = new List<MSAxEntity>();
                }

                // Save20 skips this early configuration save. When it runs, a draft line item or a
                // Save10A save stops here with success, and no lines, BOMs or header values are
                // touched.
                if (DynamicServiceContext.SaveContext.SaveType != SaveType.Save20
                    && DynamicServiceContext.ProcessFlags.HasFlag(SaveProcessFlags.CreateXmlIfNeeded))
                {
                    // If no UniqueLineItemId in the XML, then the user has not made any changes since extraction, 
                    // so we don't need to re-save configuration xml and can just return true
                    saveConfigurationToAx(_xmlConfiguration, DynamicServiceContext.SaveContext.SaveType);

                    if (lineItem.IsDraft || (DynamicServiceContext.SaveContext.SaveType == SaveType.Save10A))
                        return true;
                }

                Log.WriteDiagIf(DebugLevel.General, "Converting to AX Configuration.");

                //Convert ConfigLines into AxSalesLines
                AxConfiguration axConfig = new AxConfiguration(DynamicServiceContext, lineItem);

                Log.WriteDiagIf(DebugLevel.General, "Done Converting to AX Configuration.");

                //Verify Items Exist
                Log.WriteDiagIf(DebugLevel.General, "Validate items (products) exist");

                // This runs before any sales line is built, so an unknown item stops the save
                // before the entity is changed in AX.
                ItemHelper.VerifyItemsExist(DynamicServiceContext, axConfig.Items);

                Log.WriteDiagIf(DebugLevel.General, "Done validating items (products) exist");

                //Convert AxSalesLines to Update AxProxy Entities SalesLines
                Log.WriteDiagIf(DebugLevel.General, "Updating sales lines.");

                //Update Sales Lines to the most recent
                SalesLineWorker salesLineWorker = new SalesLineWorker(DynamicServiceContext);

                salesLineWorker.UpdateAxSalesLines(axConfig);

                foreach (AxSalesLine salesLine in axConfig.SalesLines)
                {
                    // Checking Contains first stops a line that is already in the list from being
                    // added twice.
                    if ((salesLine.NewLine != null) && !allSalesLines.Contains(salesLine.NewLine))
                        allSalesLines.Add(salesLine.NewLine);
                }

                // These are the current configuration's old lines, now marked "delete". They stay
                // in the collection so the deletion is sent.
                foreach (MSAxEntity salesLine in DynamicServiceContext.ExistingLines)
                {
                    if (!allSalesLines.Contains(salesLine))
                        allSalesLines.Add(salesLine);
                }

                //Re-Order by LineNum so that it shows correctly in AX
                IOrderedEnumerable<MSAxEntity> sortedLineItems = allSalesLines.OrderBy(d => (d.Properties["Exp_linenumber"] ?? 0));

                //Apply LineNum based on the sorted order
                List<MSAxEntity> updateLineItems = sortedLineItems.ToList();

                // Numbering runs on the full list before the cleanup below, so the numbers take
                // into account lines that are later left out of the save.
                updateLineNumbers(updateLineItems);

                // AX 2012 throws exceptions if you send lines that are not marked for update that are 
                // not of the current save session (because of the duplicate constraint violations).
                // So cleanup the collection first
                updateLineItems = cleanupUnchangedItems(updateLineItems);

                salesEntity.SetMSAxDynamicValueList(DynamicServiceContext.AxDataBridge.LineItemPropertyName, updateLineItems);

                // mark the collections involved for update since we're setting them all to such above
                this.markHeaderCollectionsForUpdate(salesEntity);

                #region apply configured defaults, mapped props, and other sales order header objects/type-specific settings
                // Only an empty PurchOrderFormNum and an empty InventSiteId get the company
                // defaults; values already on the header are kept. Mapped host header properties
                // are applied after these defaults.
                if (EntityIdentifier.Type == MSAxConfigurableType.SalesQuotation)
                {
                    //Add in InventSiteId if this is available, only choose default configuration if it doesn't have one already set order level
                    string inventSiteId = CompanySettings.GetDefaultValue(MSAxConfigurableType.SalesQuotation, "InventSiteId");
                    // NOTE: we are purposely NOT using fetching the header field value from the XML, because
                    // that may use the company setting and won't exist in the xml \hostheader section anyway...
                    string xmlPurchOrderNo = CompanySettings.GetDefaultValue(MSAxConfigurableType.SalesQuotation, "PurchOrderFormNum");

                    if (salesEntity.Properties.Contains("PurchOrderFormNum")) // this will not exist if it is a purch order
                    {
                        string purchOrderNumber = salesEntity.Properties["PurchOrderFormNum"].SafeToString();

                        // A header value that is already set is never overwritten by the company
                        // default.
                        if (string.IsNullOrEmpty(purchOrderNumber)) // need to overwrite blank header data
                        {
                            if (!string.IsNullOrEmpty(xmlPurchOrderNo))
                                salesEntity.Properties["PurchOrderFormNum"] = xmlPurchOrderNo;
                        }
                    }

                    // this is a recent change to decouple Quote/order "hostheader" default handling
                    if (!string.IsNullOrEmpty(inventSiteId) && string.IsNullOrEmpty(salesEntity.Properties["InventSiteId"]?.ToString()))
                        salesEntity.Properties["InventSiteId"] = inventSiteId;

                    CaseInsensitiveDictionary<string> hostHeaderMappedProps = getHeaderMappedProperties(MSAxConfigurableType.SalesQuotation, _xmlConfiguration);

                    AxMappedPropertyRegistry.SetDynamicMappedProperties(salesEntity, hostHeaderMappedProps);
                }
                else if (EntityIdentifier.Type == MSAxConfigurableType.RFQ)
                {
                    //Add in InventSiteId if this is available
                    string inventSiteId = CompanySettings.GetDefaultValue(MSAxConfigurableType.RFQ, "InventSiteId");
                    string purchOrderNumber = salesEntity.Properties["PurchOrderFormNum"].SafeToString();
                    string xmlPurchOrderNo = CompanySettings.GetDefaultValue(MSAxConfigurableType.RFQ, "PurchOrderFormNum"); // we purposely do not fetch header field value from XML, because that may use the default from the company setting and won't exist in \hostheader section anyway...

                    // The value written back is the one read two lines above, so the field is left
                    // unchanged.
                    salesEntity.Properties["PurchOrderFormNum"] = purchOrderNumber; // this will not exist if it is a quote; otherwise there will be an element in the collection; we never seem to write anything to this element, even though we could, so we can just leave it how it is

                    // this is a recent change to decouple Quote/order "hostheader" default handling
                    if (!string.IsNullOrEmpty(inventSiteId) && string.IsNullOrEmpty(salesEntity.Properties["InventSiteId"]?.ToString()))
                        salesEntity.Properties["InventSiteId"] = inventSiteId;

                    CaseInsensitiveDictionary<string> hostHeaderMappedProps = getHeaderMappedProperties(MSAxConfigurableType.RFQ, _xmlConfiguration);

                    AxMappedPropertyRegistry.SetDynamicMappedProperties(salesEntity, hostHeaderMappedProps);
                }
                else
                {
                    //Add in InventSiteId if this is available
                    string inventSiteId = CompanySettings.GetDefaultValue(MSAxConfigurableType.SalesOrder, "InventSiteId");

                    // this is a recent change to decouple Quote/order "hostheader" default handling
                    if (!string.IsNullOrEmpty(inventSiteId) && string.IsNullOrEmpty(salesEntity.Properties["InventSiteId"]?.ToString()))
                        salesEntity.Properties["InventSiteId"] = inventSiteId;

                    CaseInsensitiveDictionary<string> hostHeaderMappedProps = getHeaderMappedProperties(MSAxConfigurableType.SalesOrder, _xmlConfiguration);

                    AxMappedPropertyRegistry.SetDynamicMappedProperties(salesEntity, hostHeaderMappedProps);
                }
                #endregion

                Log.WriteDiagIf(DebugLevel.General, "Done updating sales lines.");

                 // BOM and route processing is skipped only for a Save10A save with
                 // Check4Assemblies set, and CheckOrderBomsOrRoutes forces it to run even then.
                 if (!(DynamicServiceContext.SaveContext.SaveType == SaveType.Save10A
                     && DynamicServiceContext.ProcessFlags.HasFlag(SaveProcessFlags.Check4Assemblies))
                    || DynamicServiceContext.ProcessFlags.HasFlag(SaveProcessFlags.CheckOrderBomsOrRoutes))
                 {
                     Log.WriteDiagIf(DebugLevel.General, "Checking BOM/Routes");

                     SalesLineBomRouteWorker bomRouteWorker = new SalesLineBomRouteWorker(DynamicServiceContext);

                     // This code scans the AxConfiguration object and builds a list of assembly items. Then in another class, those
                     // items are used to determine if a BOM or Route exists/should be used, and finally will create any BOMs that do not
                     // already exist.
                     axConfig.ApplySalesLinesToAssemblies(DynamicServiceContext);
                     bomRouteWorker.PrepareAssemblies(axConfig, true);
                     bomRouteWorker.Create(true);

                     Log.WriteDiagIf(DebugLevel.General, "Done checking BOM/Routes");
                 }

                _axContext = new AxContext(_dynamicServiceContext, salesEntity);
                _axContext.DynamicServiceContext = _dynamicServiceContext;
                // An extension can set abortSave here, which stops the save before anything is
                // written to AX.
                AxIntegratorExtensionUtility.BeforeSaveToAx(_dynamicServiceContext, _axContext, _xmlConfiguration, ref abortSave);

                if (abortSave)
                {
                    Log.WriteDiagIf(DebugLevel.General, "Save aborted by custom extension (BeforeSaveToAx).");
                    return false;
                }

                // now handle several additional save context operations if we are creating or updating new orders; else, we are just integrating a configuration
                if (DynamicServiceContext.ProcessFlags.HasFlag(SaveProcessFlags.UpdateExisting))
                {
                    // A cost calculation build invoice saves only the header on this pass. Detail
                    // lines are added through an update on the next pass.
                    if (EntityIdentifier.Type == MSAxConfigurableType.Invoice && CompanySettings.GetSetting(MSAxConfigurableType.Invoice, CSK.InvoiceAutoDetailProcPhase) == ProcPhaseInvoice.COST_CALCULATION_BUILD)
                    {
                        Log.WriteDiagIf(DebugLevel.General, "Invoice type requires two saves to process detail lines.");
                        //For a (COST_CALCULATION_BUILD) invoice we can't add detail lines until the header is created.  Instead we'll do an update next time through to modify saleslines

                        //Subscribe to config channel to pass back progress and messages when we are running in SaveType.Save20
                        _dynamicServiceContext.ExecutionContext.MessageChannels.ClientStep(
                        () => string.Format(STEP_SAVING_HEADER, EntityIdentifier.Type ));

                        AxUtility.SaveEntity(DynamicServiceContext, salesEntity);

                        _dynamicServiceContext.ExecutionContext.MessageChannels.ClientStep(
                        () => string.Format(STEP_SAVED_HEADER, EntityIdentifier.Type));

                        if (DynamicServiceContext.SaveContext.SaveType == SaveType.Save20) // we cannot break here because that will prevent the subsequent closing of the scope
                        {
                            // need to trick our current logic to just update the salesLine items without having to re-create everything
                            DynamicServiceContext.SaveContext.SaveType = SaveType.Save10A;
                            saveConfigurationToAx(_xmlConfiguration, DynamicServiceContext.SaveContext.SaveType);
                        }
                    }
                    else
                    {
                        //Subscribe to config channel to pass back progress and messages when we are running in SaveType.Save20
                        _dynamicServiceContext.ExecutionContext.MessageChannels.ClientStep(
                        () => string.Format(STEP_SAVING_HEADER, EntityIdentifier.Type));

                        AxUtility.SaveEntity(DynamicServiceContext, salesEntity);

                        _dynamicServiceContext.ExecutionContext.MessageChannels.ClientStep(
                        () => string.Format(STEP_SAVED_HEADER, EntityIdentifier.Type));
                    }

                    // record the success status
                    DynamicServiceContext.AddProcessedRecord(salesEntity, EntityIdentifier.Id, ExpAxResultType.Success);
                }
                else
                {
                    // ONLY case this will occur is if we're merging a config into an existing order, so we still need to make sure we record the success status
                    DynamicServiceContext.AddProcessedRecord(salesEntity, EntityIdentifier.Id, ExpAxResultType.Success);
                }

                // This also fires when the early return above did not run, such as after the
                // invoice branch changed the save type to Save10A.
                if (DynamicServiceContext.SaveContext.SaveType == SaveType.Save10A) // Save20 only gets set if we commit header changes in the above logic; therefore, out of sync line items need to be 'reflowed' at the end...
                {
                    // save the current existing config XML back to AX (fixed a previous bug cause duplicate configs to be applied to the same order)
                    saveConfigurationToAx(_xmlConfiguration, DynamicServiceContext.SaveContext.SaveType);
                }
            }
            finally
            {
                // Runs on success, on abort and on exceptions. _axContext is still null if an
                // exception occurred before it was created.
                AxIntegratorExtensionUtility.AfterSaveToAx(_dynamicServiceContext, _axContext, _xmlConfiguration, abortSave);
            }
            return true;
        }

        private void markHeaderCollectionsForUpdate(MSAxEntity salesEntity)
        {
            // since all header collections have been set to contain all current line items, we need to mark all of them for Update...
            if (salesEntity.Properties.Contains("DocuRefHeader"))
            {
                // This is the only header collection handled here; the delivery, carrier and
                // markup collections were already marked at the start of Save.
                List<DynamicEntity> docuRefs = salesEntity.GetDynamicValueList("DocuRefHeader");

                if (docuRefs != null)
                {
                    docuRefs.SetAction("update");
                }
            }
        }

        private List<MSAxEntity> cleanupUnchangedItems(List<MSAxEntity> items)
        {
            // ensure only those line items of the current session or those being changed actually get merged into the AX entity object
            List<MSAxEntity> changingItems = items.Where(q => (int?)q.Properties["Exp_linenumber"] == DynamicServiceContext.AxLineItemId || q.Properties.GetProperty("LineNum").State == DynamicPropertyState.New).ToList();

            foreach (MSAxEntity changingSalesLine in changingItems)
            {
                // updating the action to subsequently be updated is technically unnecessary since it is already marked for update, but does not hurt anything
                if ("delete".AreEqual(changingSalesLine.GetValue("action").ToString()))
                {
                    clearChildLineItemRecords(changingSalesLine);
                }
                else if ((int?)changingSalesLine.Properties["Exp_linenumber"] != DynamicServiceContext.AxLineItemId) // only update unchanging lines
                {
                    // update those that are not being deleted or added in the current session, but make the other changes contained in those linked objects
                    changingSalesLine.SetValue("action", "update", true);
                    clearChildLineItemRecords(changingSalesLine);
                }
            }

            return changingItems;
        }

        private void clearChildLineItemRecords(DynamicEntity updateItem)
        {
            // Nulling these child collections keeps related records such as dimensions, addresses,
            // documents and markups out of the update. LineCarrierAddr is not present on every
            // line type, so it is cleared only when it exists.
            updateItem.Properties["InventDim"] = null;
            updateItem.Properties["LineDlvAddr"] = null;
            updateItem.Properties["DocuRefLine"] = null;
            updateItem.Properties["MarkupTransLine"] = null;

            if (updateItem.Properties.Contains("LineCarrierAddr"))
            {
                updateItem.Properties["LineCarrierAddr"] = null;
            }
        }

        private void saveConfigurationToAx(string xmlConfiguration, SaveType saveType)
        {
            try
            {
                // The client sees a saving step, then either a saved step or a failure step. The
                // exception is rethrown, so the caller's save stops.
                _dynamicServiceContext.ExecutionContext.MessageChannels.ClientStep(() => STEP_SAVING_CONFIG);

                DynamicServiceContext.AxDataBridge.SaveConfigurationXml(xmlConfiguration, saveType);

                _dynamicServiceContext.ExecutionContext.MessageChannels.ClientStep(() => STEP_SAVED_CONFIG);
            }
            catch (Exception)
            {
                _dynamicServiceContext.ExecutionContext.MessageChannels.ClientStep(() => STEP_SAVE_CONFIG_FAILED);
                throw;
            }
        }

        private void updateLineNumbers(List<MSAxEntity> detailLines)
        {
            // Lines marked for deletion by either flag are left out, so they take up no line
            // number.
            List<Ax2012LineNumberInfo> allLines = detailLines.Where(d => !d.MarkedForDelete && !"delete".AreEqual(d.GetValue("action").ToString())).Select(d => new Ax2012LineNumberInfo(d)).ToList();

            // Any unrecognized setting falls back to rewriting all line numbers.
            switch (AxSettings.AxLineNumberBehavior)
            {
                case AxLineNumberBehavior.PreserveLineNumbers:
                    LineNumberBehaviorUtility.PreserveLineNumbers(allLines);
                    break;
                case AxLineNumberBehavior.PreserveNestedLineNumbers:
                    LineNumberBehaviorUtility.PreserveNestedLineNumbers(allLines);
                    break;
                case AxLineNumberBehavior.RewriteLineNumbers:
                default:
                    LineNumberBehaviorUtility.RewriteLineNumbers(allLines);
                    break;
            }
        }

        private CaseInsensitiveDictionary<string> getHeaderMappedProperties(MSAxConfigurableType entityType, string configXml)
        {
            CaseInsensitiveDictionary<string> props = new CaseInsensitiveDictionary<string>();

            string seriesId = DynamicServiceContext.SaveContext.SeriesId;
            string headerXml = extractHostHeaderDataFromConfiguration(configXml);

            // headerXml is never null because the extractor returns an empty string when there is
            // no match. Without a host header block, no mapped properties are returned.
            if (!string.IsNullOrEmpty(headerXml.Trim()))
            {
                XDocument doc = XDocument.Parse(headerXml);

                string txnTypeName = AxProxiesManager.GetEntityType(DynamicServiceContext, entityType).Name;

                string usageType = string.Empty;

                // Prospective quotes and prospective orders read their mappings under the
                // ProjectQuote usage type, while other types use an empty usage type.
                if (entityType == MSAxConfigurableType.ProjectQuotation || entityType == MSAxConfigurableType.ProjectOrder)
                    usageType = "ProjectQuote";

                getMappings(entityType, props, seriesId, doc, txnTypeName, usageType);

                // for quotes and sales orders, there also needs to be a companion call to look for a "Quote" usageType
                if (entityType == MSAxConfigurableType.SalesQuotation || entityType == MSAxConfigurableType.SalesOrder)
                    getMappings(entityType, props, seriesId, doc, txnTypeName, "Quote");
            }

            return props;
        }

        private void getMappings(MSAxConfigurableType entityType, CaseInsensitiveDictionary<string> props, string seriesId, XDocument hostHeaderDoc, string salesType, string usageType)
        {
            List<MappedOutboundProp> mappedProps = DynamicServiceContext.GetMappedPropRegistryForSeries(seriesId).EnumProperties(seriesId, salesType, usageType);

            foreach (MappedOutboundProp mp in mappedProps)
            {
                string usedPropId = mp.GetUsedPropId();

                // The used prop id is taken as an element path directly under hostheader, anywhere
                // in the document.
                XElement mappedPropElem = hostHeaderDoc.XPathSelectElement("//hostheader/" + usedPropId);

                if (mappedPropElem != null)
                {
                    Log.WriteDiagIf(DebugLevel.General, () => $"Found/setting mapped {entityType} property {mp.SourcePropID.GetPropNameOnly()}: {usedPropId} = \"{mappedPropElem.Value}\"\r\n", "Found Mapped Prop");

                    props[usedPropId] = mappedPropElem.Value;
                }
                else
                {
                    // Behaviors other than UseDefaultValue and Skip add nothing and log nothing.
                    switch (mp.MissingBehavior)
                    {
                        case MissingBehavior.UseDefaultValue:
                            props[usedPropId] = mp.DefaultValue;
                            break;
                        case MissingBehavior.Skip:
                            Log.Write($"Did not find {entityType} mapped property value {usedPropId} in host header and mapping is set to \"Skip\" when missing.", "Mapped Prop Not Found");
                            break;
                    }
                }
            }
        }

        private static string extractHostHeaderDataFromConfiguration(string xml)
        {
            // A null or unmatched configuration gives an empty string rather than null.
            if (xml != null)
            {
                Match m = _regHostHeader.Match(xml);
                if (m.Success) return m.Groups["DATA"].Value;
            }
            return string.Empty;
        }
    }
}
