/*
 * Saves one configured line item into a Dynamics 365 for Finance and Operations sales header and
 * its lines. Save loads the header or a default instance and gathers the existing lines. It marks
 * the lines sharing the target line number for deletion, rebuilds lines from the configuration
 * through SalesLineWorker, renumbers them and trims them to the target line plus reordered ones.
 * It then applies host-header mapped properties and optional BOM/route creation before writing
 * header and lines. The configuration XML is stored before line processing or, for Order saves,
 * after the record is written. BeforeSaveToAx can cancel the save, and AfterSaveToAx runs from the
 * finally block on every exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
using Renlerio.MSAx.Core.Sdk.Ax7;
using Renlerio.MSAx.Core.Workers;
using Renlerio.MPC.Utilities.DynamicServiceProxy;

namespace Renlerio.MSAx.Web.Integrator
{
    internal class SaveAx7ConfigurationImpl
    {
        #region Constants
        internal const string STEP_SAVING_CONFIG = "Saving configuration to Dynamics 365 for Finance and Operations.";
        internal const string STEP_SAVED_CONFIG = "Saved configuration to Dynamics 365 for Finance and Operations.";
        internal const string STEP_SAVE_CONFIG_FAILED = "Failed to save configuration to Dynamics 365 for Finance and Operations.";
        /// <summary>
        /// Formatted with EntityIdentifier.Type, so the client sees the enum name, e.g. "Updating
        /// SalesOrder.".
        /// </summary>
        internal const string STEP_SAVING_HEADER = "Updating {0}.";
        internal const string STEP_SAVED_HEADER = "Updated {0}.";
        #endregion

        #region Fields
        private readonly IDynamicServiceContext _dynamicServiceContext;
        private readonly string _xmlConfiguration;
        /// <summary>
        /// Stays null until Save builds it near the end, so AfterSaveToAx receives null when Save
        /// returns early or throws before that point.
        /// </summary>
        private AxContext _axContext;        
        #endregion

        #region Constructors

        public SaveAx7ConfigurationImpl(IDynamicServiceContext dynamicServiceContext, string xmlConfiguration)
        {
            _dynamicServiceContext = dynamicServiceContext;
            _xmlConfiguration = xmlConfiguration;
        }

        #endregion

        #region Internal Properties

        internal IDynamicServiceContext DynamicServiceContext
        {
            get { return _dynamicServiceContext; }
        }

        internal AxEntityIdentifier EntityIdentifier
        {
            get { return DynamicServiceContext.EntityIdentifier; }
        }

        internal Renlerio.MPC.Common.Integration.MSAx.Configuration.IAxCompanySettings CompanySettings
        {
            get { return DynamicServiceContext.CompanySettings; }
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Returns true when the save completes, or when it stops after storing a draft or
        /// configuration-only save. It returns false only when the BeforeSaveToAx extension sets
        /// abort. Other failures surface as exceptions, e.g. MSAxIntegratorException when the
        /// header cannot be found.
        /// </summary>
        internal bool Save()
        {
            bool abort = false;
            try
            {
                #region Verify Exportable

                #region Get saving line Id
                ConfigEntity configEntity = new ConfigEntity(_xmlConfiguration, true);
                ConfigLine configLine        = configEntity[DynamicServiceContext.SaveContext.LineItemId];
                // AX numbering is offset by one from SaveContext.LineItemId: index 0 is matched
                // against Exp_linenumber 1 in every comparison below.
                this.DynamicServiceContext.AxLineItemId = this.DynamicServiceContext.SaveContext.LineItemId + 1;
                #endregion
                #endregion

                // get sales header entity from AX (updateEntity might be modified later)
                MSAxEntity salesHeaderDynEntity = this.getSalesHeaderEntity();

                // The bridge is told the header's concrete type before any line work starts.
                this.DynamicServiceContext.AxDataBridge.SalesEntityType = salesHeaderDynEntity.ConcreteType;

                // Retrieve the existing line items.
                var existingLines = AxUtility.GetEntities(DynamicServiceContext, this.DynamicServiceContext.LineTypeId, EntityIdentifier.Id).ToList();
                var saveEntities = new List<MSAxEntity>();
           
                if (existingLines != null && existingLines.Count > 0)
                {
                    // ExistingLines holds the lines already carrying the target number, except
                    // delivery lines, and they are marked for delete so the regenerated lines
                    // replace them. Delivery lines with the target number enter neither
                    // ExistingLines nor saveEntities.
                    DynamicServiceContext.ExistingLines = existingLines.Where(
                        q =>
                            (int?)q.Properties["Exp_linenumber"] == DynamicServiceContext.AxLineItemId &&
                            !StringExt.AreEqual(q.Properties["LineDeliveryType"]?.ToString(), "DeliveryLine")).ToList();

                    if (DynamicServiceContext.ExistingLines != null)
                    {
                        foreach (MSAxEntity entity in DynamicServiceContext.ExistingLines)
                        {
                            entity.MarkedForDelete = true;
                        }
                    }
                    // Lines with other numbers stay in the save set so updateLineNumbers sees the
                    // whole order, not just the replaced line.
                    saveEntities.AddRange(existingLines.Where(
                        q => (int?)q.Properties["Exp_linenumber"] != DynamicServiceContext.AxLineItemId));
                }
                else
                {
                    // Kept as an empty list rather than null because later loops enumerate
                    // ExistingLines.
                    DynamicServiceContext.ExistingLines = new List<MSAxEntity>();
                }
                // For Order saves the configuration XML is stored after the record instead, near
                // the end of Save.
                if (this.DynamicServiceContext.SaveContext.SaveType != SaveType.Order   // Don't save if just order (part of PM process)
                    && this.DynamicServiceContext.ProcessFlags.HasFlag(SaveProcessFlags.CompleteAxRecord))
                {
                    saveConfigurationToAx(_xmlConfiguration, this.DynamicServiceContext.SaveContext.SaveType);

                    // Save is finished for drafts and "saveConfigurationOnly"
                    if (configLine.IsDraft || this.DynamicServiceContext.SaveContext.SaveType == SaveType.SaveConfigurationOnly)
                    {
                        // Returning here runs the finally block with _axContext still null.
                        return true;
                    }
                }

                Log.WriteDiagIf(TraceLevel.Verbose, "Converting to AX Configuration.");
                AxConfiguration axConfiguration = new AxConfiguration(DynamicServiceContext, configLine);
                Log.WriteDiagIf(TraceLevel.Verbose, "Done Converting to AX Configuration.");
                
                // validate Items (products) exists in AX
                Log.WriteDiagIf(TraceLevel.Verbose, "Validate items (products) exist");
                ItemHelper.VerifyItemsExist(DynamicServiceContext, axConfiguration.Items);
                Log.WriteDiagIf(TraceLevel.Verbose, "Done validating items (products) exist");

                Log.WriteDiagIf(TraceLevel.Verbose, "Updating sales lines.");
                SalesLineWorker salesLineWorker = new SalesLineWorker(DynamicServiceContext);
                salesLineWorker.UpdateAxSalesLines(axConfiguration);

                #region Save Sales Lines
                // Mark new records
                foreach (AxSalesLine line in axConfiguration.SalesLines)
                {
                    // Contains keeps the same entity from being added twice.
                    if (line.NewLine != null && !saveEntities.Contains(line.NewLine))
                    {
                        saveEntities.Add(line.NewLine);
                    }
                }

                // Mark existing items
                foreach (MSAxEntity existingLine in DynamicServiceContext.ExistingLines)
                {
                    // Existing lines, all marked for delete, join the save set so their deletions
                    // are saved along with the new lines.
                    if (!saveEntities.Contains(existingLine))
                    {
                        saveEntities.Add(existingLine);
                    }
                }

                // Save the lines by line number.
                var sortedSaveEntities = saveEntities.OrderBy(d => d.Properties["Exp_linenumber"]?? 0);
                // Sorted by Exp_linenumber, with a missing number counting as 0 so such lines come
                // first; e.g. numbers 3, null, 1 order as null, 1, 3.
                List<MSAxEntity> updateEntities = sortedSaveEntities.ToList();
                #region Handle "PreserveLineNumbers" setting
                updateLineNumbers(updateEntities);

                #region Clean-up changed properties
                updateEntities = cleanupUnchangedItems(updateEntities);
                #endregion
                #endregion

                if (EntityIdentifier.Type == MSAxConfigurableType.SalesOrder)
                {
                    string defaultShippingSiteId = CompanySettings.GetDefaultValue(MSAxConfigurableType.SalesOrder, "InventSiteId");
                    salesHeaderDynEntity.Properties["DefaultShippingSiteId"] = defaultShippingSiteId;
                }
                else
                {
                    // Every type other than SalesOrder, project types included, takes the
                    // SalesQuotation default site and also has its delivery properties flagged
                    // with a null header.
                    string defaultShippingSiteId = CompanySettings.GetDefaultValue(MSAxConfigurableType.SalesQuotation, "InventSiteId");
                    salesHeaderDynEntity.Properties["DefaultShippingSiteId"] = defaultShippingSiteId;
                    Ax7DataBridge.SetDeliveryPropertiesModified(salesHeaderDynEntity, null);
                }

                // Custom/Mapped properties
                CaseInsensitiveDictionary<string> headerMappedProperties = getHeaderMappedProperties(EntityIdentifier.Type, _xmlConfiguration);

                // Applied only to the header entity; this method gives the lines no host-header
                // mappings.
                AxMappedPropertyRegistry.SetDynamicMappedProperties(salesHeaderDynEntity, headerMappedProperties);

                Log.WriteDiagIf(TraceLevel.Verbose, "Done updating sales lines.");
                #endregion

                // KnockoutBOMRoutes triggers BOM/route handling even for Order saves, whereas
                // CreateBOMRoutes does not.
                if ((this.DynamicServiceContext.SaveContext.SaveType != SaveType.Order
                    && this.DynamicServiceContext.ProcessFlags.HasFlag(SaveProcessFlags.CreateBOMRoutes)) ||
                    this.DynamicServiceContext.ProcessFlags.HasFlag(SaveProcessFlags.KnockoutBOMRoutes))
                {
                    #region Setup BOM/Routes
                    Log.WriteDiagIf(TraceLevel.Verbose, "Checking BOM/Routes");
                    // Call the worker to handle BOM/Routes checking
                    SalesLineBomRouteWorker bomRouteWorker = new SalesLineBomRouteWorker(DynamicServiceContext);
                    // Sales lines are applied to the assemblies first, then the assemblies are
                    // prepared, then Create runs.
                    axConfiguration.ApplySalesLinesToAssemblies(DynamicServiceContext);
                    bomRouteWorker.PrepareAssemblies(axConfiguration, true);
                    bomRouteWorker.Create(true);
                    Log.WriteDiagIf(TraceLevel.Verbose, "Checking BOM/Routes");
                    #endregion
                }
                // Flags every entity for the line being saved, including those marked for delete,
                // since they share the target number.
                foreach (MSAxEntity entity in updateEntities.Where(entity => (int?)entity.Properties["Exp_linenumber"] == DynamicServiceContext.AxLineItemId))
                {
                    entity.IsSaveContextTarget = true;
                }

                // Should only be set once.
                _axContext = new AxContext(DynamicServiceContext, salesHeaderDynEntity, updateEntities);

                // Extension Point
                AxIntegratorExtensionUtility.BeforeSaveToAx(_dynamicServiceContext, _axContext, _xmlConfiguration, ref abort);
                // The finally block passes abort to AfterSaveToAx as true on this path.
                if (abort)
                {
                    Log.WriteDiagIf(TraceLevel.Verbose, "Save aborted by custom extension (BeforeSaveToAx).");
                    return false;
                }

                // Save data back to AX.
                if (DynamicServiceContext.ProcessFlags.HasFlag(SaveProcessFlags.CompleteAxRecord))
                {
                    // Without CompleteAxRecord this method writes nothing to AX itself and still
                    // returns true.
                    _dynamicServiceContext.ExecutionContext.MessageChannels.ClientStep(() => string.Format(STEP_SAVING_HEADER, EntityIdentifier.Type));


                    foreach (MSAxEntity axLineItemEntities in _axContext.LineItemAxEntities)
                    {
                        // Each line's delivery properties are flagged against the header entity,
                        // unlike the quotation branch above, which passes null.
                        Ax7DataBridge.SetDeliveryPropertiesModified(axLineItemEntities, _axContext.AxEntity);
                    }

                    // Save the head to AX.
                    AxUtility.SaveEntity(DynamicServiceContext, _axContext.AxEntity);
                    // Save lines to AX.
                    AxUtility.SaveEntities(DynamicServiceContext, _axContext.LineItemAxEntities);

                    _dynamicServiceContext.ExecutionContext.MessageChannels.ClientStep(() => string.Format(STEP_SAVED_HEADER, EntityIdentifier.Type));
                    // Setup the return value.
                    DynamicServiceContext.AddProcessedRecord(salesHeaderDynEntity, EntityIdentifier.Id, ExpAxResultType.Success, true, null);

                    if (this.DynamicServiceContext.SaveContext.SaveType == SaveType.Order)
                    {
                        // Order saves store the configuration XML only here, after header and
                        // lines, matching the skip near the top of Save.
                        saveConfigurationToAx(_xmlConfiguration, this.DynamicServiceContext.SaveContext.SaveType);
                    }
                }

                return true;
            }
            finally
            {
                AxIntegratorExtensionUtility.AfterSaveToAx(_dynamicServiceContext, _axContext, _xmlConfiguration, abort);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Fetches the header by EntityIdentifier.Id when CompleteAxRecord is set; otherwise it
        /// builds a default SalesOrder instance whatever EntityIdentifier.Type is. A null result in
        /// either case throws MSAxIntegratorException.
        /// </summary>
        private MSAxEntity getSalesHeaderEntity()
        {
            MSAxEntity salesHeaderDynEntity;

            if (this.DynamicServiceContext.ProcessFlags.HasFlag(SaveProcessFlags.CompleteAxRecord))
            {
                // Get entity from AOS to update
                salesHeaderDynEntity = AxUtility.GetEntityById(DynamicServiceContext, EntityIdentifier.Id);
                if (salesHeaderDynEntity == null)
                {
                    string message = string.Format("Could not find a {0} with ID {1} ", DynamicServiceContext.EntityIdentifier.Type, EntityIdentifier.Id) +
                                     "for company " +
                                     DynamicServiceContext.AxIdentifier.Company.Name + ".";
                    throw new MSAxIntegratorException(message);
                }
            }
            else
            {
                // Create a new entity
                salesHeaderDynEntity = AxProxiesManager.GetDefaultEntityInstance(DynamicServiceContext, MSAxConfigurableType.SalesOrder);

                if (salesHeaderDynEntity == null)
                {
                    string message = "Unable to retrieve default entity instance.";
                    throw new MSAxIntegratorException(message);
                }
            }
            return salesHeaderDynEntity;
        }

        /// <summary>
        /// Where keeps the input order, so the line-number sort made by the caller survives the
        /// filtering.
        /// </summary>
        private List<MSAxEntity> cleanupUnchangedItems(List<MSAxEntity> items)
        {
            var updateItems = items.Where(q => (int?) q.Properties["Exp_linenumber"] == DynamicServiceContext.AxLineItemId ||
                                         q.Properties.GetProperty("Exp_orderindex").State == DynamicPropertyState.Modified).ToList();
            return updateItems;
        }

        private void clearChildLineItemRecords(DynamicEntity updateItem)
        {

        }

        /// <summary>
        /// Any failure posts STEP_SAVE_CONFIG_FAILED to the client and rethrows with the original
        /// stack trace.
        /// </summary>
        private void saveConfigurationToAx(string xmlConfiguration, SaveType saveType)
        {
            try
            {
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


        /// <summary>
        /// Lines marked for delete are left out so they take no number.
        /// AxSettings.AxLineNumberBehavior picks the rule, and any unlisted value falls back to
        /// RewriteLineNumbers.
        /// </summary>
        private void updateLineNumbers(List<MSAxEntity> detailLines)
        {
            var searchProperties = detailLines.Where(d => !d.MarkedForDelete).Select(d => new Ax7LineNumberInfo(d)).ToList();

            switch (AxSettings.AxLineNumberBehavior)
            {
                case AxLineNumberBehavior.PreserveLineNumbers:
                    LineNumberBehaviorUtility.PreserveLineNumbers(searchProperties);
                    break;

                case AxLineNumberBehavior.PreserveNestedLineNumbers:
                    LineNumberBehaviorUtility.PreserveNestedLineNumbers(searchProperties);
                    break;

                case AxLineNumberBehavior.RewriteLineNumbers:
                default:
                    LineNumberBehaviorUtility.RewriteLineNumbers(searchProperties);
                    break;
            }
        }

        /// <summary>
        /// Returns an empty dictionary when the XML holds no hostheader block. Otherwise it parses
        /// that block, where malformed XML throws, and collects mapped values for the entity's AX
        /// type name. Project types use usage type ProjectQuote and all others an empty usage type.
        /// </summary>
        private CaseInsensitiveDictionary<string> getHeaderMappedProperties(MSAxConfigurableType entityType, string configXml)
        {
            var props = new CaseInsensitiveDictionary<string>();
            
            var seriesId = DynamicServiceContext.SaveContext.SeriesId;
            var hostHeaderData = extractHostHeaderDataFromConfiguration(configXml);
            if (!string.IsNullOrEmpty(hostHeaderData.Trim()))
            {
                XDocument headerDoc = XDocument.Parse(hostHeaderData);
                string salesType = AxProxiesManager.GetEntityType(DynamicServiceContext, entityType).Name;
                string salesLineType = string.Empty;

                if (entityType == MSAxConfigurableType.ProjectQuotation || entityType == MSAxConfigurableType.ProjectOrder)
                {
                    salesLineType = "ProjectQuote";
                }
                
                getMappings(entityType, props, seriesId, headerDoc, salesType, salesLineType);

                // For sales quotes, get the quote mappings as well and overwrite any conflicts
                if (entityType == MSAxConfigurableType.SalesQuotation || entityType == MSAxConfigurableType.SalesQuotationLine)
                {
                    // This second pass writes into the same dictionary, so for quotations a Quote
                    // mapping replaces a first-pass value under the same case-insensitive key.
                    getMappings(entityType, props, seriesId, headerDoc, salesType, "Quote");
                }
            }
            
            return props;
        }

        private void getMappings(MSAxConfigurableType entityType, CaseInsensitiveDictionary<string> props, string seriesId, XDocument hostHeaderDoc, string salesType, string usageType)
        {
            // Each mapping's used property id names a child element of hostheader; e.g. id X with
            // <hostheader><X>A1</X></hostheader> yields props["X"] = "A1".
            var mappedPropEnums = DynamicServiceContext.GetMappedPropRegistryForSeries(seriesId).EnumProperties(seriesId, salesType, usageType);

            foreach (MappedOutboundProp prop in mappedPropEnums)
            {
                MappedOutboundProp mp = prop;
                var usedPropId = mp.GetUsedPropId();

                var mappedPropElem = hostHeaderDoc.XPathSelectElement("//hostheader/" + usedPropId);
                if (mappedPropElem != null)
                {
                    Log.WriteDiagIf(TraceLevel.Verbose, () => String.Format("Found/setting mapped {0} property {1}: {2} = \"{3}\"\r\n", entityType, mp.SourcePropID.GetPropNameOnly(), usedPropId, mappedPropElem.Value), "Found Mapped Prop");
                    props[usedPropId] = mappedPropElem.Value;
                }
                else if (mp.MissingBehavior == MissingBehavior.UseDefaultValue)
                {
                    props[usedPropId] = mp.DefaultValue;
                }
                else if (mp.MissingBehavior == MissingBehavior.ReturnError)
                {
                    // ReturnError only logs, so the save carries on with the property unset. Any
                    // other missing behavior with no element also leaves it unset.
                    Log.Write(string.Format("Did not find {0} mapped property value {1} in host header and mapping is set to \"Error\" when missing.", entityType, usedPropId), "Mapped Prop Not Found");
                }
            }
        }

        /// <summary>
        /// Captures from the first literal &lt;hostheader&gt; to the nearest &lt;/hostheader&gt;,
        /// tags included. [\r\n] lets the lazy match span lines because . excludes \n. An opening
        /// tag with attributes does not match.
        /// </summary>
        private static readonly Regex _regHostHeader = new Regex("(?'DATA'(?:<hostheader>(?:.|[\r\n])*?)</hostheader>)", RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace);
        private static string extractHostHeaderDataFromConfiguration(string xml)
        {
            // A null input or no match yields string.Empty, which getHeaderMappedProperties treats
            // as having no header.
            if (xml != null)
            {
                var m = _regHostHeader.Match(xml);
                if (m.Success)
                    return m.Groups["DATA"].Value;
            }
            return string.Empty;
        }

        #endregion
    }
}
