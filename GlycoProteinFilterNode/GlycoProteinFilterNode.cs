/*
 * Picks, for each spectrum scan, the best-scoring rank-1 peptide match among the results of
 * upstream search nodes, and stores the glyco annotations of the matches tied with it as hidden
 * peptide custom data. Upstream nodes that finish are collected through OnProcessingFinished. When
 * OnAllSpectraSent fires, Processing reads each collected node's peptide items and folds them into
 * one dictionary keyed by first scan plus spectrum file name; SaveEverything then writes three
 * values per peptide. Glyco strings come from a custom data field, found by GUID, that maps
 * spectrum IDs to text. The dictionary and searchNodeInfo are shared instance state, so filtering
 * must run before saving.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.Exceptions;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.BL.Reporting;
using Thermo.Magellan.Utilities;
using Thermo.Magellan.ProcessingService.Interfaces;
using Thermo.Magellan.BL.ReportingData;
using System.Xml.Serialization;
using System.Reflection;

namespace GlycoProteinFilterNode
{
    /// <summary>
    /// Per-scan record holding the winning peptide ID and score, plus the glyco strings gathered
    /// from matches tied at that score; found counts how many non-empty strings were gathered.
    /// </summary>
    class GlycoModificatedPeptideItem
    {
        public String ModificatedItem { get; set; }
        public int ID { get; set; }
        public double score { get; set; }


        /// <summary>
        /// Appends a non-empty string after " ; " and increments found; null or empty input leaves
        /// the item unchanged, so tied matches without a glyco string add nothing. Example: with
        /// ModificatedItem "A" and found 1, adding "B" gives "A ; B" and found 2.
        /// </summary>
        public void AddingModificatedItem(String Item)
        {
            if (!String.IsNullOrEmpty(Item))
            {
                found += 1;
                ModificatedItem = ModificatedItem + " ; " + Item;

            }
        }
        public double found { get; set; }

        public GlycoModificatedPeptideItem(int id, double score, String literal) {
            this.ID = id;
            this.score = score;
            if (String.IsNullOrEmpty(literal))
            {
                found = 0;
                this.ModificatedItem = "";
            }
            else
            {
                // found is still 0 at this point, so a non-empty literal starts the count at 1,
                // while an empty one leaves it at 0 with an empty ModificatedItem.
                found += 1;
                this.ModificatedItem = literal;
            }

        }
    }
    /// <summary>
    /// Registers the class with the host as a processing node under this GUID and display name,
    /// with no usage constraint on its place in a workflow.
    /// </summary>
    [ProcessingNodeAttribute("0D5C5C01-DEFB-477D-92BB-2AB02484F49D", Category = "Data Processing", 
       DisplayName = "GARSANO-Glyco-Filtering", Description = "This node is filtering different versions of different PSMs ",
       MainVersion = 0, MinorVersion = 4)]
    [ProcessingNodeConstraints(UsageConstraint = UsageConstraint.None)]
    [LicenseFeature(Feature = "Discoverer_Base", Description = "Discoverer base license.", ShowIfNotAvailable = false)]


    
    public class GlycoFilter : ProcessingNode, IPeptideAssignmentsObserver, IResultsObserver, ISpectrumSink, IDisplayInfo
    {
        private static readonly ILog m_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Cancelled whenever Processing catches an exception, before that exception is rethrown.
        /// </summary>
        private readonly CancellationTokenSource m_searchCancel = new CancellationTokenSource();
        /// <summary>
        /// Keyed by first scan number joined to spectrum file name. It is never cleared, so entries
        /// from every search node processed in one run compete for the same keys.
        /// </summary>
        Dictionary<string, GlycoModificatedPeptideItem> BestScoredIonPeptides = new Dictionary<string, GlycoModificatedPeptideItem>();
       /// <summary>
       /// Set by ReadPeptideItem to the node read most recently; SaveEverything passes its node
       /// number as the owner of newly created fields.
       /// </summary>
       ProcessingNodeInfo searchNodeInfo;
        /// <summary>
        /// Peptide items of the most recently read search node, replaced on every ReadPeptideItem
        /// call.
        /// </summary>
        PeptideItem[] internalPeptideItems;
      Workflow workflow;
      IProcessingNode m_searchnode;
      /// <summary>
      /// Filled by OnProcessingFinished with each sender, in the order the senders report.
      /// </summary>
      List<IProcessingNode> searchNodeList = new List<IProcessingNode>();
       /// <summary>
       /// These three handles are assigned only when SaveEverything creates the fields.
       /// </summary>
       CustomDataField masterPsmField;
        CustomDataField isobaricIDsField;
        CustomDataField numberOfIsobaricIDsField;

       
        
        
        /// <summary>
        /// Filters every collected search node in turn and then saves once. The stopwatch is
        /// started only once, so each message reports the time since the first node began, not the
        /// time spent on that node. Any exception cancels m_searchCancel and is rethrown;
        /// exceptions other than MagellanProcessingException are also reported as an error message
        /// with their stack trace.
        /// </summary>
        private void Processing()
        {
            try
            {
                var stopwatch = Stopwatch.StartNew();
                foreach(IProcessingNode node in searchNodeList)
                {             
                    Filtering(node);
                    SendProcessingMessage("Filtering Process sucessful: {0} took {1}", DisplayName, StringHelper.GetDisplayString(stopwatch.Elapsed));
                }
                
             // Runs after the loop, so the stored values reflect the best match across all nodes
             // rather than per node.
             SaveEverything();
            }
            catch (MagellanProcessingException)
            {
                m_searchCancel.Cancel();
                throw;
            }
            catch (Exception e)
            {
                m_searchCancel.Cancel();
                SendProcessingErrorMessage("Filtering of peptides failed peptides failed, because the following exception is raised: {0} \n {1}", e.Message, e.StackTrace);
                throw;
            }
        }

       

        public void OnAllResultsSent(object sender, EventArgs eventArgs)
        {
           
        }

        public void OnProcessingFinished(object sender, EventArgs eventArgs)
        {
            // The cast throws if the sender is not an IProcessingNode.
            searchNodeList.Add((IProcessingNode)sender);
        }

        public void OnResultsSent(object sender, ResultsArguments eventArgs)
        {

        }

        public void OnSpectraSent(object sender, MassSpectrumCollection spectra)
        {

        }
       
        /// <summary>
        /// Starts the real work once all spectra are sent. FindingSearchNodes only logs, so
        /// searchNodeList must already hold the nodes that reported finishing.
        /// </summary>
        public void OnAllSpectraSent(object sender, EventArgs eventArgs)
        {
            FindingSearchNodes();
            Processing();                  
        }


        public GlycoFilter()
        {

        }
       
        /// <summary>
        /// Loads the node's peptide items into internalPeptideItems and folds them into
        /// BestScoredIonPeptides. An empty result only sends a message and an error message, and
        /// the dictionary keeps its earlier entries.
        /// </summary>
        public void Filtering(IProcessingNode searchNode)
        {
            ReadPeptideItem(searchNode);
            SendProcessingMessage("Received Peptides: {0}", this.internalPeptideItems.Length);
            if (this.internalPeptideItems.Length != 0)
            {
          
                FilteringCore(this.internalPeptideItems);
            }
            else
            {
                this.SendProcessingMessage("Peptide List is null");
                SendProcessingErrorMessage("Peptide List is null");
            }


        }
        

        /// <summary>
        /// Reads the glyco text per spectrum ID from the custom data field, then applies these
        /// rules per peptide: an unseen key is inserted whatever its rank; a rank-1 item with a
        /// strictly higher score replaces the entry, discarding the strings gathered so far; a
        /// rank-1 item with an equal score appends its glyco string; anything else is ignored.
        /// MainScore.Value is read directly, so each item needs a main score.
        /// </summary>
        private void FilteringCore(PeptideItem[] peptideArray)
        {
            
            CustomDataField glycoCDF = this.FindGlycoDataField(this.WorkflowID);
            var glycoDict = this.ProcessingServices.CustomDataService.ReadString(glycoCDF);
           

            foreach (PeptideItem peptideItem in peptideArray)
            {
                // The two parts are joined without a separator. Example: FirstScan 1520 in file
                // "run1.raw" gives the key "1520run1.raw".
                string key = peptideItem.FirstScan.ToString() + peptideItem.SpectrumFileName.ToString();
                if (!this.BestScoredIonPeptides.ContainsKey(key))
                {

                    if (glycoDict.ContainsKey(peptideItem.MassPeakData.SpectrumID))
                    {
                        this.BestScoredIonPeptides.Add(key, new GlycoModificatedPeptideItem(peptideItem.PeptideID, peptideItem.MainScore.Value, glycoDict[peptideItem.MassPeakData.SpectrumID]));
                    }
                    else
                    {
                        this.BestScoredIonPeptides.Add(key, new GlycoModificatedPeptideItem(peptideItem.PeptideID, peptideItem.MainScore.Value, ""));

                    }

                }
                else
                {


                    // Example: with a stored score of 40, a rank-1 item scoring 55 replaces the
                    // entry, and found restarts at 0 or 1 depending on its own glyco string; a
                    // rank-2 item scoring 55 falls through and is ignored.
                    if (this.BestScoredIonPeptides[key].score < peptideItem.MainScore.Value && peptideItem.SearchEngineRank.Equals(1))
                    {
                        if (glycoDict.ContainsKey(peptideItem.MassPeakData.SpectrumID))
                        {
                            this.BestScoredIonPeptides[key] = new GlycoModificatedPeptideItem(peptideItem.PeptideID, peptideItem.MainScore.Value, glycoDict[peptideItem.MassPeakData.SpectrumID]);

                        }
                        else
                        {
                            this.BestScoredIonPeptides[key] = new GlycoModificatedPeptideItem(peptideItem.PeptideID, peptideItem.MainScore.Value, "");

                        }
                    }
                    else
                    {
                        // On a tie, the stored peptide ID stays that of the earlier winner; only
                        // the glyco string and the count grow.
                        if (this.BestScoredIonPeptides[key].score.Equals(peptideItem.MainScore.Value))
                        {
                            if (peptideItem.SearchEngineRank.Equals(1))
                            {
                                if (glycoDict.ContainsKey(peptideItem.MassPeakData.SpectrumID))
                                {
                                    this.BestScoredIonPeptides[key].AddingModificatedItem(glycoDict[peptideItem.MassPeakData.SpectrumID]);
                                }
                                else
                                {
                                    this.BestScoredIonPeptides[key].AddingModificatedItem("");
                                }

                            }
                        }
                    }
                    
                    
                }
                
            }
            
            

        }

        /// <summary>
        /// Returns the first workflow node whose Guid matches, or null, sending a message either
        /// way; it also refreshes the workflow field.
        /// </summary>
        private ProcessingNodeInfo FindGlycoNode()
        {
            workflow = this.ProcessingServices.WorkflowRepository.GetWorkflow();
            ProcessingNodeInfo[] nodeArray = workflow.WorkflowTree.ToArray();
            
            foreach (ProcessingNodeInfo node in nodeArray)
            {
                if (node.Guid.Equals(new Guid("ae8e9855-7798-4d65-a46d-2717bf79e6f3")))
                {
                    SendProcessingMessage("Glyco Node Was Found");
                    return node;
                }
            }
            SendProcessingMessage("Glyco Node Was Not Found");
            return null;
        }
        
        /// <summary>
        /// Reloads the workflow and logs the category of each node. It neither selects nodes nor
        /// changes searchNodeList, and it always sends the not-found message.
        /// </summary>
        private void FindingSearchNodes()
        {
           
            workflow = this.ProcessingServices.WorkflowRepository.GetWorkflow();
            ProcessingNodeInfo[] nodeArray = workflow.WorkflowTree.ToArray();
            foreach (ProcessingNodeInfo node in nodeArray)
            {
                m_log.Info(node.Category.ToString());

            }
            SendProcessingMessage("Glyco Node Was Not Found");
        }

        /// <summary>
        /// Linear scan for the glyco field's GUID; returns null if the workflow has no such field.
        /// </summary>
        private CustomDataField FindGlycoDataField(int ourworkflowID)
        {
            List<CustomDataField> allFields = this.ProcessingServices.CustomDataService.GetAllCustomDataFields(ourworkflowID);
            foreach (CustomDataField field in allFields)
            {
                if (field.Guid.Equals(new Guid("5128d74f-3fb2-4f7e-9e32-91dc2af42490")))
                {
                    return field;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Turns each dictionary entry into three values keyed by its peptide ID: the string
        /// "Master", the joined glyco strings, and the found count. Dictionary.Add throws on a
        /// repeated peptide ID, which happens if two scan keys keep the same peptide.
        /// </summary>
        public void SaveEverything()
        {
            Dictionary<int, String> isobaricIDs = new Dictionary<int, String>();
            Dictionary<int, String> masterPsms = new Dictionary<int, string>();
            Dictionary<int, double> numberOfIsobaricIDs = new Dictionary<int, double>();

            foreach (KeyValuePair<string, GlycoModificatedPeptideItem> entry in this.BestScoredIonPeptides)
            {

                
                masterPsms.Add(entry.Value.ID, "Master");
                isobaricIDs.Add(entry.Value.ID, (entry.Value.ModificatedItem.Length != 0 ? entry.Value.ModificatedItem : ""));
                numberOfIsobaricIDs.Add(entry.Value.ID, entry.Value.found);



            }
            // The fields are created only when none of the three exists yet; if any one of them
            // already exists, the else branch looks each one up and writes into it.
            if (!this.existsField(this.WorkflowID, new Guid("8713F7E6-3F19-4F55-8E14-4EF1222A8330")) && !this.existsField(this.WorkflowID, new Guid("7C8E0A9D-9A2F-47E4-9454-A3DBAD54FD5E")) && !this.existsField(this.WorkflowID, new Guid("ECD89A68-9B5A-4726-AC3B-6D981C2A411C")))
            {
               
                // Passes searchNodeInfo's node number, so this branch needs at least one
                // ReadPeptideItem call earlier in the run.
                this.masterPsmField = this.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(this.WorkflowID, // can be the constant in case you don't use more than one workflow at time
            new Guid("8713F7E6-3F19-4F55-8E14-4EF1222A8330"), // unique guid that identifies the custom data field,
            "SugarQbIsMasterPsm", // a displayName,
            this.searchNodeInfo.ProcessingNodeNumber, // the processing node number of the node that will give the data to the customdata store, value > 0
            -1,  // a specific nodenumber value
            CustomDataTarget.Peptides, // the target type of the custom data field
            CustomDataType.String, // the data type of the custom data field
            CustomDataAccessMode.OnlyFromNode, //the access mode of the field
            DataVisibility.Hidden, // the visibilty of the custom data field in the grids
            GroupVisibility.Default, // the visibility of the custom data field in the filter groups
            null, // formula
            PlotType.None, // the plot type according to the data type
            "0", //distributionDefaultValue
            1 // distributionBinWidth
            );

        this.isobaricIDsField = this.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(this.WorkflowID, // can be the constant in case you don't use more than one workflow at time
                new Guid("7C8E0A9D-9A2F-47E4-9454-A3DBAD54FD5E"), // unique guid that identifies the custom data field,
                "IsobaricSugarQbIDs", // a displayName,
                this.searchNodeInfo.ProcessingNodeNumber, // the processing node number of the node that will give the data to the customdata store, value > 0
                -1,  // a specific nodenumber value
                CustomDataTarget.Peptides, // the target type of the custom data field
                CustomDataType.String, // the data type of the custom data field
                CustomDataAccessMode.OnlyFromNode, //the access mode of the field
                DataVisibility.Hidden, // the visibilty of the custom data field in the grids
                GroupVisibility.Default, // the visibility of the custom data field in the filter groups
                null, // formula
                PlotType.None, // the plot type according to the data type
                "0", //distributionDefaultValue
                1 // distributionBinWidth
                );




            this.numberOfIsobaricIDsField = this.ProcessingServices.CustomDataService.GetOrCreateCustomDataField(this.WorkflowID, // can be the constant in case you don't use more than one workflow at time
            new Guid("ECD89A68-9B5A-4726-AC3B-6D981C2A411C"), // unique guid that identifies the custom data field,
            "NumberOfIsobaricSugarQbIDs", // a displayName,
            this.searchNodeInfo.ProcessingNodeNumber, // the processing node number of the node that will give the data to the customdata store, value > 0
            -1,  // a specific nodenumber value
            CustomDataTarget.Peptides, // the target type of the custom data field
            CustomDataType.Double, // the data type of the custom data field
            CustomDataAccessMode.OnlyFromNode, //the access mode of the field
            DataVisibility.Hidden, // the visibilty of the custom data field in the grids
            GroupVisibility.Default, // the visibility of the custom data field in the filter groups
            null, // formula
            PlotType.None, // the plot type according to the data type
            "0", //distributionDefaultValue
            1 // distributionBinWidth
            );

                
                // Each write maps peptide IDs to values in the field just created or fetched.
                this.ProcessingServices.CustomDataService.WriteString(this.masterPsmField, masterPsms);
                this.ProcessingServices.CustomDataService.WriteString(this.isobaricIDsField, isobaricIDs);
                this.ProcessingServices.CustomDataService.WriteDouble(this.numberOfIsobaricIDsField, numberOfIsobaricIDs);


                
              
            }
            else
            {
                // Each field is fetched again by GUID; the two isobaric fields are written only
                // when the lookup finds them.
                CustomDataField existingMasterPsmField = this.FindField(this.WorkflowID, new Guid("8713F7E6-3F19-4F55-8E14-4EF1222A8330"));
                CustomDataField existingIsobaricIDsField = this.FindField(this.WorkflowID, new Guid("7C8E0A9D-9A2F-47E4-9454-A3DBAD54FD5E"));
                CustomDataField existingNumberOfIsobaricIDsField = this.FindField(this.WorkflowID, new Guid("ECD89A68-9B5A-4726-AC3B-6D981C2A411C"));
                this.ProcessingServices.CustomDataService.WriteString(existingMasterPsmField, masterPsms);
                if (existingIsobaricIDsField != null)
                {
                    this.ProcessingServices.CustomDataService.WriteString(existingIsobaricIDsField, isobaricIDs);
                }
                if (existingNumberOfIsobaricIDsField != null)
                {
                    this.ProcessingServices.CustomDataService.WriteDouble(existingNumberOfIsobaricIDsField, numberOfIsobaricIDs);
                }
               
                

            }
                
        }

        /// <summary>
        /// Returns the workflow's first field with the given Guid, or null; each call fetches the
        /// full field list again.
        /// </summary>
        private CustomDataField FindField(int ourworkflowID, Guid id)
        {
            List<CustomDataField> allFields = this.ProcessingServices.CustomDataService.GetAllCustomDataFields(ourworkflowID);
            foreach (CustomDataField field in allFields)
            {
                if (field.Guid.Equals(id))
                {

                    return field;
                }
            }
            return null;
        }

        /// <summary>
        /// Same scan as FindField but reports only whether a match exists, so each check in
        /// SaveEverything costs another list fetch.
        /// </summary>
        private bool existsField(int ourworkflowID, Guid id)
        {
            List<CustomDataField> allFields = this.ProcessingServices.CustomDataService.GetAllCustomDataFields(ourworkflowID);
            foreach (CustomDataField field in allFields)
            {
                if (field.Guid.Equals(id))
                {

                    return true;
                }
            }
            return false;
        }



        /// <summary>
        /// Refreshes the workflow, resolves the node's info by its processing node number, and
        /// reads all its peptide items into an array; the array is filled before the using block
        /// disposes the reader.
        /// </summary>
        private void ReadPeptideItem(IProcessingNode searchNode)
        {
            this.workflow = this.ProcessingServices.WorkflowRepository.GetWorkflow();
            this.searchNodeInfo = this.workflow.WorkflowTree.GetNodeByProcessingNodeNumber(searchNode.ProcessingNodeNumber);
            IPeptideItemReaderService peptideItemReaderService = ProcessingServices.Get<IPeptideItemReaderService>(true);
            using (IPeptideItemReader peptideReader = peptideItemReaderService.GetPeptideItemReader(this.workflow, this.searchNodeInfo))
            {
                this.internalPeptideItems = peptideReader.ReadPeptideItems().ToArray();
            }
        }

        
    }

    
}
