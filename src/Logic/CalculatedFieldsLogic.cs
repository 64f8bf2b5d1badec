/*
 * Computes the values of formula-driven fields on an item and works out which documents and fields
 * must be recalculated after some fields change. CalculateItems is the entry point. It first
 * collects the dependent documents through GetDocAndFieldsToReCalc, then evaluates the item's own
 * calculated fields through SetCalculateFieldValue, and returns calculation objects for the
 * dependents. Each formula goes through GetCalculatedValue. That method rewrites the text in
 * stages (aggregates over the item, its sub-items, parents or linked documents; single-field
 * bookmarks; rounding; IF; date functions) until DataTable.Compute can evaluate it. An itemsDic
 * cache of loaded items and a calcFieldsSet of fields already calculated are threaded through the
 * calls, so on-demand dependencies are computed once per top-level call. Formulas holding an
 * [ab_func_ bookmark skip the rewriting and go to an exit-point delegate.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Calculations.Resources;
using SelraNia.Server.Calculations.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace SelraNia.Server.Calculations.Logic
{
    /// <summary>
    /// Holds template metadata, the acting principal and two delegates, all set once in the
    /// constructor; every other piece of state, such as the item cache and the set of calculated
    /// fields, travels through method parameters.
    /// </summary>
    public class CalculatedFieldsLogic : ICalculatorLogic
    {
        /// <summary>
        /// Delegate called with (delegateID, fieldID, item, formula) whenever a formula contains an
        /// [ab_func_ bookmark; its string result becomes the field value with no further processing
        /// here.
        /// </summary>
        private GetCalculatedValueFromExitPoint GetCalculatedValueFromExitPoint { get; set; } 
        /// <summary>
        /// Template metadata: FieldsDic by field ID, FieldsRelationsDic keyed by
        /// "templateID_fieldID", TemplatesDic, the flat FieldRelations list and
        /// CalculatedFieldsRelations. Field, template and relation lookups in this class read from
        /// it.
        /// </summary>
        private TemplatesFields TemplatesFields { get; set; }
        /// <summary>
        /// Supplies PrincipalID as the delegate ID for top-level calculations and DateFormat for
        /// formatting date results.
        /// </summary>
        private PrincipalItem Principal { get; set; }
        /// <summary>
        /// Default for whether date results keep the time part; GetCalculatedValue replaces it with
        /// a per-template decision whenever the item's template ID is positive.
        /// </summary>
        private bool UseDateTime { get; set; }
        /// <summary>
        /// Delegate applied to each non-empty piece of text before CONCAT joins it into the
        /// formula.
        /// </summary>
        private StripHtml StripHtml { get; set; }

        /// <summary>
        /// Only stores its arguments; no argument is checked here.
        /// </summary>
        public CalculatedFieldsLogic(TemplatesFields templatesFields, 
                                    GetCalculatedValueFromExitPoint epMethod, 
                                    PrincipalItem principal, bool useDateTime, StripHtml stripHtml)
        {
            this.TemplatesFields = templatesFields;
            GetCalculatedValueFromExitPoint = epMethod;
            this.Principal = principal;
            this.UseDateTime = useDateTime;
            this.StripHtml = stripHtml;
        }

        /// <summary>
        /// Recalculates, in place, the calculated fields among fieldIDs on item, and returns one
        /// calculation-object entry per document that depends on those fields. Dependents are
        /// collected first, from the relations as they stand. Then the item's own formulas are
        /// evaluated. Then the item is attached to its cached parents' SubItems lists.
        /// </summary>
        public Dictionary<long, CalculationObject> CalculateItems(Item item, List<long> fieldIDs, ref Dictionary<long, Item> itemsDic, ref HashSet<string> recurssiveSetByDocIDAndFieldID)
        {
            // Keyed by document ID; filled only in the last loop.
            Dictionary<long, CalculationObject> docIDsDic = new Dictionary<long, CalculationObject>();
            
            HashSet<long> fieldIDsSet = Helpers.GetLongSetFromList(fieldIDs);
            // Built before any value changes; maps each dependent document ID to a dictionary of
            // affected field ID to affecting field ID, where -1 stands for a missing field.
            Dictionary<long, Dictionary<long, long>> docIDAndFieldsToReCalc = GetDocAndFieldsToReCalc(item, fieldIDsSet);

            // Current values of item keyed by FieldID; when two values share a FieldID the later
            // one in the list wins. SetCalculateFieldValue reads this to find existing values and
            // their manual-calculation flag.
            Dictionary<long, FieldValue> fieldsValuesDic = new Dictionary<long, FieldValue>();
            if (item != null && item.FieldsValues != null)
            {
                foreach (FieldValue fv in item.FieldsValues)
                {
                    fieldsValuesDic[fv.FieldID] = fv;
                }
            }

            // Getting calculated fields
            Dictionary<long, Field> calculatedFieldsDic = new Dictionary<long, Field>();
            Dictionary<string, FieldsRelation> calculatedFieldRelationsDic = new Dictionary<string, FieldsRelation>();

            // A field counts as calculated for this item only when the relation stored under its
            // template and field, e.g. key "12_45" for template 12 and field 45, has a non-empty
            // Formula. Fields without such a relation are left untouched.
            foreach (var fieldID in fieldIDs)
            {
                // Relations are looked up per template, so the same field ID can be calculated on
                // one template and plain on another.
                var fieldRelation = TemplatesFields.FieldsRelationsDic.ContainsKey(item.Template.ID + "_" + fieldID) ? TemplatesFields.FieldsRelationsDic[item.Template.ID + "_" + fieldID] : null;

                var field = TemplatesFields.FieldsDic.ContainsKey(fieldID) ? TemplatesFields.FieldsDic[fieldID] : null;

                if (fieldRelation != null && !String.IsNullOrEmpty(fieldRelation.Formula))
                {
                    calculatedFieldsDic[fieldID] = field;
                    calculatedFieldRelationsDic[item.Template.ID + "_" + fieldID] = fieldRelation;
                }
            }

            // Shared with every nested calculation started from this call. A field is added before
            // it is calculated, so a field already computed as a dependency of an earlier formula
            // is skipped below, and a cycle between formulas stops at the second visit instead of
            // recursing.
            HashSet<long> calcFieldsSet = new HashSet<long>();

            foreach (long fieldID in fieldIDs)
            {
                // Walks fieldIDs in the caller's order. Add returns false for a field already
                // handled, whether it was listed twice or computed on demand inside another
                // formula.
                if (calculatedFieldsDic.ContainsKey(fieldID) && calcFieldsSet.Add(fieldID))
                {
                    bool isSubItemsCalculated; 
                    // Principal.PrincipalID serves as the delegate ID for all top-level
                    // calculations; the sub-item flag returned here is not read.
                    SetCalculateFieldValue(Principal.PrincipalID, fieldID, ref item, ref fieldsValuesDic, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet, itemsDic, out isSubItemsCalculated);
                }
            }

            //Now getting updated parents
            var docIdsList = ItemCacheHelper.GetItems(docIDAndFieldsToReCalc.Keys.ToList<long>(), ref itemsDic);

            // Ensures each parent found in itemsDic lists this in-memory item in its SubItems,
            // matched by Reference. Parents not in itemsDic are skipped, and an item already
            // listed is not added a second time.
            if (item.ParentItems != null)
            {
                foreach (var pi in item.ParentItems)
                {
                    if (itemsDic.ContainsKey(pi.DocID))
                    {
                        Item parent = itemsDic[pi.DocID];
                        if (parent.SubItems == null)
                        {
                            parent.SubItems = new List<Item>();
                        }

                        if (parent.SubItems.Find(s => s.Reference == item.Reference) == null)
                        {
                            parent.SubItems.Add(item);
                        }
                    }
                }
            }

            // Get calculation objects
            foreach (var docID in docIDAndFieldsToReCalc.Keys)
            {
                // Dependent documents missing from itemsDic are skipped and produce no entry.
                var cItem = itemsDic.ContainsKey(docID) ? itemsDic[docID] : null;
                if (cItem != null)
                {
                    foreach (var calculatedFieldID in docIDAndFieldsToReCalc[docID].Keys)
                    {
                        // A key of -1 stands for a relation without an affected field and is left
                        // out; only positive field IDs become calculation entries.
                        if (calculatedFieldID > 0)
                        {
                            Helpers.AddFieldToCalculationObjectsDic(ref docIDsDic, cItem, calculatedFieldID);
                        }
                    }
                }
            }

            return docIDsDic;
        }

        /// <summary>
        /// return all the linked items and fields need to be recalculated in a dictionary
        ///     dictionary:
        ///         key: docid
        ///         value: dictionary
        ///             key: affectedFieldID
        ///             value: affectingFieldID
        /// </summary>
        public Dictionary<long, Dictionary<long, long>> GetDocAndFieldsToReCalc(Item item, HashSet<long> fieldIDsSet)
        {
            // Stays empty when no field changed or no relation is triggered by the changed fields.
            Dictionary<long, Dictionary<long, long>> res = new Dictionary<long, Dictionary<long, long>>();

            if (fieldIDsSet != null && fieldIDsSet.Count > 0)
            {
                // Keeps only stored relations whose affecting field is among the changed fields;
                // AffectingField.Value is read directly, so every stored relation reaching this
                // filter needs a non-null affecting field.
                List<ABCalculatedFieldsRelation> calcfieldRelations = TemplatesFields.CalculatedFieldsRelations.Where(cfr => fieldIDsSet.Contains(cfr.AffectingField.Value)).ToList();
                // Adds one synthetic "AB" relation per field of the item's template whose formula
                // uses AB_Func_, so such fields are re-evaluated on the item whenever any field in
                // the set changes.
                AddABFuncCalculatedFieldsToCalcfieldRelationsList(item.Template.ID, ref calcfieldRelations);

                if (calcfieldRelations.Count > 0)
                {
                    res = GetDocAndFieldsToReCalc(item, calcfieldRelations);
                }
            }

            return res;
        }

        /// <summary>
        /// Orders the relations so that a relation comes after those producing its affecting field,
        /// then turns each into target documents and fields. "AB" targets the item itself, "ABC"
        /// its parents, and "ABR_&lt;id&gt;" documents linked to it through field &lt;id&gt;. For
        /// each document, the first relation seen for an affected field wins.
        /// </summary>
        private Dictionary<long, Dictionary<long, long>> GetDocAndFieldsToReCalc(Item item, List<ABCalculatedFieldsRelation> calcfieldRelations)
        {
            Log.GetLog().DebugFormat("Entering GetDocAndFieldsToReCalc, docID: {0}, calcfieldRelations: {1}",
                                                                                    item.DocID, 
                                                                                    "["+string.Join(",", calcfieldRelations.Select(x => "{ TemplateID: "+x.TemplateID.ToString()+", AffectedField: "+x.AffectedField+", AffectingField: "+x.AffectingField+", Relation: "+x.Relation+"}"))+"]");

            Dictionary<long, Dictionary<long, long>> res = new Dictionary<long, Dictionary<long, long>>();
            List<ABCalculatedFieldsRelation> sortedCalcfieldRelations = new List<ABCalculatedFieldsRelation>();

            try
            {
                // building a dictionary containing dependencies tree from lowest affected to highest
                // (AffectedField is affected by AffectingField, lowest affected field has no other field affecting it)
                List<ABCalculatedFieldsRelation> listToSort = new List<ABCalculatedFieldsRelation>(calcfieldRelations);
                // Layered sort. Each pass takes the relations whose affecting field is not
                // produced by any relation still waiting, and leaves the rest for the next pass.
                // Example: R1 5→7 ("AB") and R2 7→9 ("ABC"). Pass one sees affected {7, 9}, takes
                // R1 and defers R2, because 7 is still produced. Pass two sees affected {9} and
                // takes R2.
                while (listToSort.Count > 0)
                {
                    List<ABCalculatedFieldsRelation> objToProcess = new List<ABCalculatedFieldsRelation>();
                    HashSet<long> affectedFieldsSet = new HashSet<long>();

                    foreach (ABCalculatedFieldsRelation calcRel in listToSort)
                        if (calcRel.AffectedField != null && !affectedFieldsSet.Contains((long)calcRel.AffectedField))
                            affectedFieldsSet.Add((long)calcRel.AffectedField);

                    List<ABCalculatedFieldsRelation> abProcess = new List<ABCalculatedFieldsRelation>();
                    List<ABCalculatedFieldsRelation> abcProcess = new List<ABCalculatedFieldsRelation>();
                    foreach (ABCalculatedFieldsRelation calcRel in listToSort)
                    {
                        // A relation with no affecting field is always ready, which is how the
                        // synthetic AB_Func_ relations land in the first layer.
                        if (calcRel.AffectingField == null || !affectedFieldsSet.Contains((long)calcRel.AffectingField))
                        {
                            if (calcRel.Relation == "AB")
                            {
                                abProcess.Add(calcRel);
                            }
                            else
                            {
                                abcProcess.Add(calcRel);
                            }
                        }
                        else
                            objToProcess.Add(calcRel);
                    }

                    // Within one layer every "AB" relation precedes the others, so targets on the
                    // item itself are listed before those on parents or linked documents.
                    sortedCalcfieldRelations.AddRange(abProcess);
                    sortedCalcfieldRelations.AddRange(abcProcess);

                    // No relation became ready, which happens when the remaining ones form a cycle
                    // such as 7→9 and 9→7. They are appended in their current order and the loop
                    // ends instead of spinning.
                    if (listToSort.Count == objToProcess.Count) // Couldn't sort remaining calc field relations
                    {
                        sortedCalcfieldRelations.AddRange(objToProcess);
                        listToSort = new List<ABCalculatedFieldsRelation>();
                    }
                    else
                    {
                        listToSort = objToProcess;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while sorting falls back to the input order, so recalculation still
                // proceeds.
                Log.GetLog().Error("Error soring calcfieldRelations list, returning unsorted list", ex);
                sortedCalcfieldRelations = calcfieldRelations;
            }

            foreach (ABCalculatedFieldsRelation calcfieldRelation in sortedCalcfieldRelations)
            {
                // Relation names are compared exactly as stored; anything other than "AB", "ABC"
                // or a name starting with "ABR_" adds nothing.
                switch (calcfieldRelation.Relation)
                {
                    case "AB":
                        // An "AB" relation applies only when it belongs to the item's own
                        // template.
                        if (calcfieldRelation.TemplateID == item.Template.ID)
                        {
                            if (!res.ContainsKey(item.DocID))
                            {
                                res.Add(item.DocID, new Dictionary<long, long>());
                            }
                            // A later relation for the same affected field on the same document is
                            // ignored, so the recorded affecting field comes from the earliest
                            // relation in sorted order.
                            if (calcfieldRelation.AffectedField != null && !res[item.DocID].ContainsKey((long)calcfieldRelation.AffectedField))
                            {
                                res[item.DocID].Add(calcfieldRelation.AffectedField == null ? -1 : (long)calcfieldRelation.AffectedField, calcfieldRelation.AffectingField == null ? -1 : (long)calcfieldRelation.AffectingField);
                            }
                        }
                        break;
                    case "ABC":
                        // An "ABC" relation targets each parent whose template matches the
                        // relation's; a null parent list means no targets.
                        foreach (var parent in item.ParentItems ?? new List<ParentItem>())
                        {
                            // A parent without a template is loaded through ItemCacheHelper with a
                            // throwaway dictionary, only to learn its template. The template is
                            // then stored on the ParentItem, so later relations in this loop reuse
                            // it. If loading returns null, the parent is skipped.
                            if (parent.Template == null)
                            {
                                var docIDsDic = new Dictionary<long, Item>();
                                var parentRes = ItemCacheHelper.GetItem(parent.DocID, ref docIDsDic);
                                if (parentRes != null)
                                    parent.Template = parentRes.Template;
                            }
                            if (parent.Template != null && calcfieldRelation.TemplateID == parent.Template.ID)
                            {
                                if (!res.ContainsKey(parent.DocID))
                                {
                                    res.Add(parent.DocID, new Dictionary<long, long>());
                                }
                                if (calcfieldRelation.AffectedField != null)
                                {
                                    if (!res[parent.DocID].ContainsKey((long)calcfieldRelation.AffectedField))
                                    {
                                        res[parent.DocID].Add(calcfieldRelation.AffectedField == null ? -1 : (long)calcfieldRelation.AffectedField, calcfieldRelation.AffectingField == null ? -1 : (long)calcfieldRelation.AffectingField);
                                    }
                                }
                            }
                        }
                        break;
                    default:
                        if (!string.IsNullOrEmpty(calcfieldRelation.Relation) && calcfieldRelation.Relation.StartsWith("ABR_"))
                        {
                            // The text after "ABR_" must be a field ID; e.g. "ABR_33" gives 33.
                            // Documents linked to this item through that field on the relation's
                            // template become targets. A non-numeric tail is logged and the
                            // relation is skipped.
                            string abrPart = calcfieldRelation.Relation.Substring("ABR_".Length);
                            long linkedFieldID;
                            if (long.TryParse(abrPart, out linkedFieldID))
                            {
                                var linkedDocIDs = ItemCacheHelper.GetLinkedDocIDsByItem(calcfieldRelation.TemplateID, linkedFieldID, item.DocID);
                                linkedDocIDs.ForEach(linkedDocID =>
                                {
                                    if (!res.ContainsKey(linkedDocID))
                                    {
                                        res.Add(linkedDocID, new Dictionary<long, long>());
                                    }
                                    // A relation without an affected field is stored under key -1,
                                    // which CalculateItems later skips.
                                    if (!res[linkedDocID].ContainsKey(calcfieldRelation.AffectedField == null ? -1 : (long)calcfieldRelation.AffectedField))
                                        res[linkedDocID].Add(calcfieldRelation.AffectedField == null ? -1 : (long)calcfieldRelation.AffectedField, calcfieldRelation.AffectingField == null ? -1 : (long)calcfieldRelation.AffectingField);
                                });
                            }
                            else
                            {
                                Log.GetLog().Error("Failed parsing linkedFieldID: " + abrPart + " for relation " + calcfieldRelation.Relation + " entityID: " + item.DocID);
                            }
                        }
                        break;
                }
            }

            Log.GetLog().Debug("Exiting GetDocAndFieldsToReCalc");
            return res;
        }

        /// <summary>
        /// Inserts, at the front of the list, one "AB" relation with no affecting field for each
        /// relation of templateID whose formula contains "AB_Func_". The list is changed in place.
        /// A failure is logged and leaves the list as far as it got.
        /// </summary>
        private void AddABFuncCalculatedFieldsToCalcfieldRelationsList(long templateID, ref List<ABCalculatedFieldsRelation> calcfieldRelations)
        {
            Log.GetLog().DebugFormat("Entering AddABFuncCalculatedFieldsToCalcfieldRelationsList, templateID: {0}, calcfieldRelations count: {1}", templateID, calcfieldRelations.Count);
            try
            {
                List<FieldsRelation> fieldRelations = TemplatesFields.FieldRelations.Where(fr => fr.TemplateID == templateID).ToList();
                HashSet<long> fieldIDs = new HashSet<long>();

                foreach (FieldsRelation fr in fieldRelations)
                {
                    if (!fieldIDs.Contains(fr.FieldID))
                    {
                        fieldIDs.Add(fr.FieldID);
                    }
                }

                // The match is case-sensitive.
                List<long> abFuncFieldIDs = fieldRelations.Where(fr => !String.IsNullOrEmpty(fr.Formula) && fr.Formula.Contains("AB_Func_")).Select(fr => fr.FieldID).ToList();

                if (abFuncFieldIDs != null)
                {
                    // A null principal yields 0 for both the principal and the delegate IDs on the
                    // synthetic relations.
                    long principalID = Principal == null ? 0 : Principal.PrincipalID;

                    foreach (long fieldID in abFuncFieldIDs)
                    {
                        // Inserting at index 0 puts these ahead of the stored relations, and with
                        // no affecting field they also sort into the first layer.
                        calcfieldRelations.Insert(0, new ABCalculatedFieldsRelation()
                        {
                            AffectedField = fieldID,
                            AffectingField = null,
                            Date = DateTime.Now,
                            DelegateID = principalID,
                            PrincipalID = principalID,
                            Relation = "AB",
                            TemplateID = templateID
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("Error in AddABFuncCalculatedFieldsToCalcfieldRelationsList", ex);
            }
            Log.GetLog().DebugFormat("Exiting AddABFuncCalculatedFieldsToCalcfieldRelationsList, calcfieldRelations count: {0}", calcfieldRelations.Count);
        }
                

        /// <summary>
        /// Evaluates the formula of fieldID for item and writes the result into item.FieldsValues,
        /// either updating the existing value or appending a new one. Needs fieldID in
        /// calculatedFieldsDic and its relation in calculatedFieldRelationsDic under
        /// "templateID_fieldID". Both are indexed directly, so a missing entry throws.
        /// </summary>
        public void SetCalculateFieldValue(long delegateID, long fieldID, ref Item item, ref Dictionary<long, FieldValue> fieldsValuesDic, Dictionary<long, Field> calculatedFieldsDic, Dictionary<string, FieldsRelation> calculatedFieldRelationsDic, ref HashSet<long> calcFieldsSet, Dictionary<long, Item> itemsDic, out bool isSubItemsCalculated)
        {
            Log.GetLog().Debug("Entering SetCalculateFieldValue delegateID: " + delegateID + ", fieldID: " + fieldID + ", docID: " + item.DocID);
            isSubItemsCalculated = false;
            bool isExist = false;

            // Placeholder used when the item has no value for the field yet; it is added to the
            // item only after calculation.
            FieldValue fv = new FieldValue() { DocID = item.DocID, FieldID = fieldID, IsManualCalc = false, Key = "", Value = "" , PrincipalID = 0} ;
            if (fieldsValuesDic.ContainsKey(fieldID))
            {
                fv = fieldsValuesDic[fieldID];
                isExist = true;
            }
            // A value flagged IsManualCalc is left as it is, and its formula is not evaluated, so
            // no dependency is calculated through it either.
            if (!fv.IsManualCalc)
            {
                Log.GetLog().Debug("Calculating field " + fieldID + " for doc " + item.DocID);
                Field field = calculatedFieldsDic[fieldID];
                FieldsRelation calculatedFieldRelation = calculatedFieldRelationsDic[item.Template.ID + "_" + fieldID];

                string newValue = GetCalculatedValue(delegateID, fieldID, item, calculatedFieldRelation.Formula, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet, itemsDic, out isSubItemsCalculated);
                Log.GetLog().Debug("new value for field " + fieldID + " is " + newValue);
                // Key and Value both take the raw result first; choice fields then replace them
                // with a lookup.
                fv.Key = fv.Value = newValue;

                // For choice fields, the numeric result picks the first enabled lookup whose Key
                // parses to the same float. Example: result "2.00" matches an enabled lookup with
                // Key "2", and the value stores that lookup's ID as Key and its text as Value. No
                // match, or a non-numeric result, stores Key "0" and an empty Value.
                if (field.DataType == (int)DataTypesEnum.MultipleChoice || field.DataType == (int)DataTypesEnum.ComboBox)
                {
                    LookupValue lv = null;
                    float v = 0;

                    if (!string.IsNullOrEmpty(newValue) && float.TryParse(newValue, out v))
                    {
                        float lvFloat;
                        foreach (var lookupValue in field.LookupValues)
                        {
                            if (lookupValue.Enabled && float.TryParse(lookupValue.Key, out lvFloat) && v.CompareTo(lvFloat) == 0)
                            {
                                lv = lookupValue;
                                break;
                            }
                        }
                    }

                    if (lv != null)
                    {
                        fv.Key = lv.ID.ToString();
                        fv.Value = lv.Value;
                    }
                    else
                    {
                        fv.Key = "0";
                        fv.Value = "";
                    }
                }

                // A new value is appended to item.FieldsValues; fieldsValuesDic is left as it was.
                if (!isExist)
                {
                    item.FieldsValues.Add(fv);
                }
                else
                {
                    // Copies the result onto the first list entry for the field. This matters when
                    // fieldsValuesDic held a later duplicate with the same FieldID, or an object
                    // that is not in the list at all.
                    FieldValue fv1 = item.FieldsValues.FirstOrDefault(x => x.FieldID == fieldID);
                    if (fv1 != null)
                    {
                        fv1.Key = fv.Key;
                        fv1.Value = fv.Value;
                    }
                }
            }

            Log.GetLog().Debug("Exiting SetCalculateFieldValue");
        }

        /// <summary>
        /// Checks a formula before it is evaluated; a false result makes GetCalculatedValue return
        /// "0". It returns false when a COUNT or COUNTVALUE call has too few arguments, or has a
        /// source argument that is not a plain bookmark. Formulas with [ab_func_ skip every check.
        /// </summary>
        private bool CheckAggregateFormulas(string formula)
        {
            Log.GetLog().Debug("Entering CheckAggregateFormulas, formula: " + formula);
            // Works on a lowercased copy, so function names and bookmark prefixes match in any
            // letter case.
            formula = formula.ToLower();

            //if formula contains interior functions (AB_Func part), we don't log for illegal values
            if (formula.Contains("[ab_func_"))
            {
                return true;
            }

            //Remove Replacing illegal values in bookmark
            //Example : [abc_101{30}] value with it is illegal
            string newFormula = "";
            // Removes every "{...}" list that follows a "]", because its numbers and commas would
            // confuse the argument checks. Example: "sum([abc_1]{0,5},[abc_2])" splits on "]{"
            // into "sum([abc_1" and "0,5},[abc_2])". Rejoining with "]" after dropping up to the
            // first "}" gives "sum([abc_1],[abc_2])".
            string[] formulasWithOutIllegalValues = formula.Split(new string[] { "]{" }, StringSplitOptions.RemoveEmptyEntries);
            newFormula += formulasWithOutIllegalValues[0];
            for (int i = 1; i < formulasWithOutIllegalValues.Length; i++)
            {
                newFormula += "]" + formulasWithOutIllegalValues[i].Substring(formulasWithOutIllegalValues[i].IndexOf("}") + 1);
            }
            formula = newFormula;

            bool res = true;

            res &= CheckAggregateFormula("avg", formula);

            res &= CheckAggregateFormula("sum", formula);

            res &= CheckAggregateFormula("max", formula);

            res &= CheckAggregateFormula("min", formula);

            res &= CheckAggregateFormula("concat", formula);

            // The number passed is both the minimum argument count and the 1-based position of the
            // first source argument: COUNT takes field ID plus sources, COUNTVALUE takes field ID,
            // value plus sources.
            res &= CheckAggregateFormulaCount("count", formula, 2);

            res &= CheckAggregateFormulaCount("countvalue", formula, 3);
            
            Log.GetLog().Debug("Exiting CheckAggregateFormulas, res: " + res);
            return res;
        }

        /// <summary>
        /// Checks each funcName( call found after the first split piece. The text up to the next
        /// ")" is split on commas and must have at least count parts. Every part from position
        /// count−1 on must contain "ab" and none of + - / *. For COUNT arguments "12,abc" the
        /// second part passes; "12" alone fails on length; "12,abc+1" fails on the "+".
        /// </summary>
        private bool CheckAggregateFormulaCount(string funcName, string formula, int count)
        {
            if (!String.IsNullOrEmpty(formula))
            {
                if (formula.Contains(funcName + "("))
                {
                    string[] splits = formula.Split(new string[] { funcName + "(" }, StringSplitOptions.RemoveEmptyEntries);

                    for (int j = 1; j < splits.Length; j++)
                    {
                        if (splits[j].Contains(")"))
                        {
                            string[] innerString = splits[j].Substring(0, splits[j].IndexOf(")")).Split(',');

                            //Return false if  innerString does not contain minimum count params
                            if (innerString.Length < count)
                            {
                                Log.GetLog().Debug("CheckAggregateFormula found illegal values : Invalid number of entries, exiting CheckAggregateFormula");
                                return false;
                            }
                            // The test accepts any argument containing "ab", so "abc", "abr_..."
                            // and "abp" arguments pass too, while any of + - / * rejects the
                            // argument.
                            for (int i = count - 1; i < innerString.Length; i++)
                            {
                                //Return false if  innerString[i] does not contain bookmark OR if parameter contains any of + - / * chars
                                if (!((innerString[i].IndexOf("abc") != -1 || innerString[i].IndexOf("abr_") != -1 || innerString[i].IndexOf("ab") != -1 || innerString[i].IndexOf("abp") != -1) && (innerString[i].IndexOf("+") <= -1 && innerString[i].IndexOf("-") <= -1 && innerString[i].IndexOf("/") <= -1)) || innerString[i].IndexOf("*") > -1)
                                {
                                    Log.GetLog().Debug("CheckAggregateFormula found illegal values in : " + innerString[i] + ", exiting CheckAggregateFormula");
                                    return false;
                                }
                            }
                        }
                    }

                }
            }
            return true;
        }

        private bool CheckAggregateFormula(string funcName, string formula)
        {
            Log.GetLog().Debug("Entering CheckAggregateFormula, funcName: " + funcName + ", formula: " + formula);
            if (!string.IsNullOrEmpty(formula))
            {
                if (formula.Contains(funcName + "("))
                {
                    string[] splits = formula.Split(new string[] { funcName + "(" }, StringSplitOptions.RemoveEmptyEntries);

                    for (int j = 0; j < splits.Length; j++)
                    {
                        if (splits[j].Contains(")"))
                        {
                        }
                    }
                }
            }
            Log.GetLog().Debug("Exiting CheckAggregateFormula with value: true");
            return true;
        }

        /// <summary>
        /// Turns a formula into the stored text of a field value. The formula is rewritten in a
        /// fixed order: aggregates, single-item [ab_ bookmarks, ROUND_DOWN and ROUND_UP, IF, then
        /// TODAY, DATEDIFF and DATEADD. Each stage therefore sees the numbers or date literals left
        /// by the earlier ones. The final text is evaluated with DataTable.Compute unless it is a
        /// date or a CONCAT. Any exception yields "0".
        /// </summary>
        public string GetCalculatedValue(long delegateID, long fieldID, Item item, string formula, Dictionary<long, Field> calculatedFieldsDic, Dictionary<string, FieldsRelation> calculatedFieldRelationsDic, ref HashSet<long> calcFieldsSet, Dictionary<long, Item> itemsDic, out bool isSubItemsCalculated)
        {
            Log.GetLog().Debug("Entering GetCalculatedValue, docID: " + item.DocID + ", fieldID: " + fieldID + ", formula: " + formula);
            isSubItemsCalculated = false;
            // Set only for formulas beginning with CONCAT(; such results skip Compute and numeric
            // formatting.
            bool stringFormula = false;
            string res = "0";
            try
            {
                // A formula failing the argument checks is not evaluated at all.
                if (!CheckAggregateFormulas(formula))
                {
                    return "0";
                }

                Log.GetLog().Debug("Checking for Exterior calculation");
                // Exit-point formulas are handed over in their original case. Whatever the
                // delegate returns is the result, without the "0" fallback for blank text; an
                // exception from the delegate still yields "0".
                if (formula.ToLower().Contains("[ab_func_"))
                {
                    Log.GetLog().Debug("calculating using ExitPoint");
                    return GetCalculatedValueFromExitPoint(delegateID, fieldID, item, formula);
                }

                // Only a formula that begins with CONCAT( is treated as text; CONCAT inside a
                // larger formula is still expanded, but the result then goes through Compute.
                if (formula.ToLower().StartsWith("concat("))
                    stringFormula = true;

                Log.GetLog().Debug("Replacing aggregate functions");
                // From here on the formula is lowercase, so every later stage can search for
                // lowercase names such as "sum(" and "[ab_".
                formula = ReplaceAggregateFunctions(delegateID, fieldID, item, formula.ToLower(), itemsDic, ref isSubItemsCalculated, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet);

                Log.GetLog().Debug("Replacing AB bookmarks");
                formula = ReplaceABBookmarks(delegateID, fieldID, item, formula, itemsDic, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet);

                Log.GetLog().Debug("Replacing Round functions");
                // Runs after bookmarks are replaced, so the expression inside each ROUND_ call
                // holds only values that Compute can evaluate.
                formula = ReplaceRoundFunctions(formula);

                Log.GetLog().Debug("Replacing IF functions");
                // DataTable.Compute has IIF rather than IF, so each "if(" is renamed for it.
                formula = ReplaceIfFunctions(formula);

                // Dates run last, so their inputs, including values read from date bookmarks, are
                // already literals.
                formula = ReplaceDateFunctions(formula);

                Field field = TemplatesFields.FieldsDic.ContainsKey(fieldID) ? TemplatesFields.FieldsDic[fieldID] : null;

                DateTime dt;
                // A result that parses as a Config.JSONDate date after all parentheses are
                // dropped, such as the "(<date>)" left by MAX over dates, is treated as a date
                // result.
                if (DateTime.TryParseExact(formula.Replace("(", "").Replace(")", ""), Config.JSONDate, null, DateTimeStyles.None, out dt))
                {
                    Log.GetLog().Debug("New value is a date value");
                    // Date-only fields store the date in Config.JSONDate; other fields use the
                    // principal's DateFormat.
                    if (field.DataType == (int)DataTypesEnum.DateOnly)
                    {
                        res = dt.ToString(Config.JSONDate);
                    }
                    else
                    {
                        bool useDateTime = this.UseDateTime;

                        // For a template with a positive ID, the template's Duration decides.
                        // Component keeps the full DateFormat; any other value keeps only the part
                        // before the first space, e.g. "dd/MM/yyyy HH:mm" becomes "dd/MM/yyyy".
                        // The constructor's flag applies only when the template ID is not
                        // positive.
                        if (item.Template.ID > 0)
                        {
                            Template template = TemplatesFields.TemplatesDic.ContainsKey(item.Template.ID) ? TemplatesFields.TemplatesDic[item.Template.ID] : null;
                            useDateTime = template.Duration == (int)DurationEnum.Component;
                        }

                        if (useDateTime)
                        {
                            res = dt.ToString(Principal.DateFormat);
                        }
                        else
                        {
                            var formats = Principal.DateFormat.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            res = dt.ToString(formats[0]);
                        }
                    }
                }
                else
                {
                    if (stringFormula == true)
                    {
                        res = formula;
                    }
                    else
                    {
                        // Compute evaluates the rewritten arithmetic. A numeric result on a
                        // single-line text field becomes "1" when it equals 1 and "0" otherwise.
                        // On other fields it is formatted with two decimals, e.g. "(2.00+3.00)/2"
                        // gives "2.50". Non-numeric results such as True or False stay as Compute
                        // printed them.
                        res = new DataTable().Compute(formula, null).ToString();
                        float resFloat;
                        if (float.TryParse(res, out resFloat))
                        {
                            if (field.DataType == (int)DataTypesEnum.SingleLineText)
                            {
                                res = (resFloat == 1) ? "1" : "0";
                            }
                            else
                            {
                                res = resFloat.ToString("0.00");
                            }
                        }
                    }
                }

                // Blank results, such as a CONCAT with no values, are stored as "0".
                if (String.IsNullOrWhiteSpace(res))
                {
                    res = "0";
                }
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("Error in GetCalculatedValue, docID: " + item.DocID + ", fieldID: " + fieldID + ", formula: " + formula, ex);
                res = "0";
            }

            Log.GetLog().Debug("Exiting GetCalculatedValue, result: " + res);
            return res;
        }

        /// <summary>
        /// TODAY runs first so that DATEDIFF and DATEADD can parse its literal as one of their
        /// dates. A failure in any step is logged, and the formula is returned as it stood after
        /// the last step that completed.
        /// </summary>
        private string ReplaceDateFunctions(string formula)
        {
            Log.GetLog().Debug("Entering ReplaceDateFunctions, formula: " + formula);
            try
            {
                formula = ReplaceToday(formula);
                formula = ReplaceDateDiff(formula);
                formula = ReplaceDateAdd(formula);
            }
            catch (Exception ex)
            {
                Log.GetLog().Debug("Error in ReplaceDateFunctions", ex);
            }
            Log.GetLog().Debug("Exiting ReplaceDateFunctions, formula: " + formula);
            return formula;
        }

        /// <summary>
        /// Replaces TODAY() in any letter case with the local current date in Config.JSONDate; each
        /// pass takes the exact spelling found at the first match and replaces every copy of it.
        /// </summary>
        private string ReplaceToday(string formula)
        {
            if (formula.ToLower().Contains("today()"))
            {
                while (formula.ToLower().Contains("today()"))
                {
                    var start = formula.ToLower().IndexOf("today()");
                    var today = formula.Substring(start, "today()".Length);
                    formula = formula.Replace(today, DateTime.Today.ToString(Config.JSONDate));
                }
            }

            return formula;
        }

        /// <summary>
        /// Expands each "dateadd(date,amount,unit)" from left to right. The date must be a
        /// Config.JSONDate literal, the amount a whole number, and the unit y, m or d in any case;
        /// otherwise the call is replaced with empty text. The replaced span runs from "dateadd("
        /// to the first ")", so the arguments cannot contain parentheses.
        /// </summary>
        private static string ReplaceDateAdd(string formula)
        {
            if (formula.ToLower().Contains("dateadd("))
            {
                while (formula.ToLower().Contains("dateadd("))
                {
                    var start = formula.ToLower().IndexOf("dateadd(");
                    // Arguments are cut at the first comma and then the next one; text without two
                    // commas makes Substring throw, which ReplaceDateFunctions catches.
                    string removed_start = formula.Substring(start + "dateadd(".Length);
                    int lastIndex = removed_start.IndexOf(",");
                    var firstDate = removed_start.Substring(0, lastIndex);
                    removed_start = removed_start.Substring(lastIndex + 1);
                    lastIndex = removed_start.IndexOf(",");
                    var difference = removed_start.Substring(0, lastIndex);
                    removed_start = removed_start.Substring(lastIndex + 1);
                    // The unit ends at the first ")" after the second comma.
                    lastIndex = removed_start.IndexOf(")");
                    var character = removed_start.Substring(0, lastIndex);
                    var bookmarkDate = formula.Substring(start);
                    lastIndex = bookmarkDate.IndexOf(")");
                    bookmarkDate = bookmarkDate.Substring(0, lastIndex + 1);
                    DateTime firstDateTime;
                    float diff;
                    string result = "";
                    if (DateTime.TryParseExact(firstDate, Config.JSONDate, null, DateTimeStyles.None, out firstDateTime))
                    {
                        // An amount such as "3.5" is rejected because it differs from its integer
                        // part; AddDays receives the float, while years and months receive the
                        // int.
                        if (float.TryParse(difference, out diff) && diff == (int)diff)
                        {
                            switch (character.ToLower())
                            {
                                case "y":
                                    result = firstDateTime.AddYears((int)diff).ToString(Config.JSONDate);
                                    break;

                                case "m":
                                    result = firstDateTime.AddMonths((int)diff).ToString(Config.JSONDate);
                                    break;

                                case "d":
                                    result = firstDateTime.AddDays(diff).ToString(Config.JSONDate);
                                    break;
                            }
                        }
                    }

                    // Every identical copy of the call is replaced at once, and a failed parse
                    // still removes the call, so the loop ends.
                    formula = formula.Replace(bookmarkDate, result);
                }
            }

            return formula;
        }

        /// <summary>
        /// Expands each "datediff(first,second,unit)" into a whole number of units from the second
        /// date to the first, with arguments cut the same way as DATEADD. Unit letters are compared
        /// as written, which is lowercase by this stage of GetCalculatedValue. Unparsable dates or
        /// an unknown unit give 0.
        /// </summary>
        private static string ReplaceDateDiff(string formula)
        {
            if (formula.ToLower().Contains("datediff("))
            {
                while (formula.ToLower().Contains("datediff("))
                {
                    var start = formula.ToLower().IndexOf("datediff(");
                    string removed_start = formula.Substring(start + "datediff(".Length);
                    int lastIndex = removed_start.IndexOf(",");
                    var firstDate = removed_start.Substring(0, lastIndex);
                    removed_start = removed_start.Substring(lastIndex + 1);
                    lastIndex = removed_start.IndexOf(",");
                    var secondDate = removed_start.Substring(0, lastIndex);
                    removed_start = removed_start.Substring(lastIndex + 1);
                    lastIndex = removed_start.IndexOf(")");
                    var character = removed_start.Substring(0, lastIndex);
                    var bookmarkDate = formula.Substring(start);
                    lastIndex = bookmarkDate.IndexOf(")");
                    bookmarkDate = bookmarkDate.Substring(0, lastIndex + 1);

                    DateTime firstDateTime, secondDateTime;
                    int result = 0;
                    if (DateTime.TryParseExact(firstDate, Config.JSONDate, null, DateTimeStyles.None, out firstDateTime))
                    {
                        if (DateTime.TryParseExact(secondDate, Config.JSONDate, null, DateTimeStyles.None, out secondDateTime))
                        {
                            switch (character)
                            {
                                // Whole years: the year difference, less one when the first date's
                                // month and day fall before the second's. Example: first in year
                                // Y+4, month 3, and second in year Y, month 5, gives 4 − 1 = 3.
                                case "y":
                                    result = firstDateTime.Year - secondDateTime.Year;
                                    if (firstDateTime.Month - secondDateTime.Month < 0 || (firstDateTime.Month == secondDateTime.Month && firstDateTime.Day - secondDateTime.Day < 0))
                                        result -= 1;
                                    break;

                                case "m":
                                    // Whole months: e.g. first in month 5, day 3, and second in
                                    // month 2, day 10, of the same year gives 3, less one because
                                    // day 3 comes before day 10, so 2.
                                    result = (firstDateTime.Year - secondDateTime.Year) * 12 + firstDateTime.Month - secondDateTime.Month;
                                    if (firstDateTime.Day - secondDateTime.Day < 0)
                                        result -= 1;
                                    break;

                                case "d":
                                    // Calendar days between the two dates, ignoring any time part;
                                    // negative when the first date is earlier.
                                    result = (firstDateTime.Date - secondDateTime.Date).Days;
                                    break;
                            }
                        }
                    }

                    formula = formula.Replace(bookmarkDate, result.ToString());
                }
            }

            return formula;
        }

        private string ReplaceIfFunctions(string formula)
        {
            Log.GetLog().Debug("Entering ReplaceIfFunctions, formula: " + formula);
            try
            {
                formula = formula.Replace("if(", "iif(");
            }
            catch (Exception ex)
            {
                Log.GetLog().Debug("Error in ReplaceIfFunctions", ex);
            }
            Log.GetLog().Debug("Exiting ReplaceIfFunctions, formula: " + formula);
            return formula;
        }

        /// <summary>
        /// Handles every ROUND_DOWN call, then every ROUND_UP call. ROUND_DOWN floors; ROUND_UP
        /// truncates and adds one when a fraction was cut off. So 2.5 becomes 2 down and 3 up, and
        /// -2.5 becomes -3 down and -2 up. Results are converted to int.
        /// </summary>
        private string ReplaceRoundFunctions(string formula)
        {
            Log.GetLog().Debug("Entering ReplaceRoundFunctions, formula: " + formula);
            try
            {
                formula = ReplaceRoundFunctionsInner(formula, "down", (value) =>
                {
                    return (int)Math.Floor(value);
                });

                formula = ReplaceRoundFunctionsInner(formula, "up", (value) =>
                {
                    int res = (int)(value);
                    if (value > (int)value)
                    {
                        res = (int)(value + 1);
                    }
                    return res;
                });
            }
            catch (Exception ex)
            {
                Log.GetLog().Debug("Error in ReplaceRoundFunctions", ex);
            }

            Log.GetLog().Debug("Exiting ReplaceRoundFunctions, formula: " + formula);

            return formula;
        }

        /// <summary>
        /// Replaces round_&lt;suffix&gt;( calls one at a time, left to right. The argument ends at
        /// the ")" that brings the nesting depth back to zero, so inner parentheses are allowed.
        /// Example: "round_up((1+2)/2)*3" has argument "(1+2)/2", which Compute gives as 1.5. That
        /// rounds up to 2, leaving "2*3".
        /// </summary>
        private string ReplaceRoundFunctionsInner(string formula, string suffix, Func<float, int> roundFunc)
        {
            Log.GetLog().Debug("Entering ReplaceRoundFunctionsInner, formula: " + formula + ", suffix: " + suffix);
            while (formula.ToLower().Contains("round_" + suffix))
            {
                Log.GetLog().Debug("Getting round_" + suffix + " Bookmark string");

                //Getting round bookmark string
                int minStart = formula.ToLower().IndexOf("round_" + suffix + "(");
                string subFormula = formula.Substring(minStart);
                // Depth starts at 1 for the opening parenthesis already consumed by the prefix.
                int openPerentecies = 1;
                string shortedSubFormula = subFormula.Substring(("round_" + suffix + "(").Length);
                int firstEnd = shortedSubFormula.ToLower().IndexOf(")") + 1;
                for (int i = 0; i < shortedSubFormula.Length; i++)
                {
                    if (shortedSubFormula.ToLower()[i] == '(')
                    {
                        openPerentecies++;
                    }
                    else if (shortedSubFormula.ToLower()[i] == ')')
                    {
                        openPerentecies--;
                    }

                    if (openPerentecies == 0)
                    {
                        firstEnd = i;
                        break;
                    }
                }
                string innerStrings = shortedSubFormula.Substring(0, firstEnd);
                subFormula = subFormula.Substring(0, firstEnd + ("round_" + suffix + "(").Length + 1);
                Log.GetLog().Debug("bookmarkString: " + innerStrings);

                string newVal = "0";

                Log.GetLog().Debug("Calculating value: " + innerStrings);
                try
                {
                    float numVal = 0;
                    // If the argument cannot be computed the call becomes "0"; a non-numeric
                    // result is put in as Compute printed it.
                    newVal = new DataTable().Compute(innerStrings, null).ToString();
                    if (float.TryParse(newVal, out numVal))
                    {
                        Log.GetLog().Debug("Successfully parsed " + numVal + ", rounding " + suffix);
                        newVal = roundFunc(numVal).ToString();
                    }
                }
                catch (Exception ex)
                {
                    Log.GetLog().Debug("ReplaceRoundFunctionsInner - Error calculating " + innerStrings, ex);
                    newVal = "0";
                }

                Log.GetLog().Debug("replacing " + innerStrings + " with " + newVal + " in formula: " + formula);
                // Every identical copy of the call is replaced at once.
                formula = formula.Replace(subFormula, newVal);
            }

            Log.GetLog().Debug("Exiting ReplaceRoundFunctionsInner");

            return formula;
        }

        /// <summary>
        /// Expands each aggregate in turn: SUM, AVG, MAX, MIN, COUNT, COUNTVALUE, CONCAT. Each
        /// stage works on the text the previous one produced, and each leaves a parenthesised
        /// expression or a literal where its call was.
        /// </summary>
        private string ReplaceAggregateFunctions(long delegateID, long fieldID, Item item, string formula, Dictionary<long, Item> itemsDic, ref bool isSubItemsCalculated, Dictionary<long, Field> calculatedFieldsDic, Dictionary<string, FieldsRelation> calculatedFieldRelationsDic, ref HashSet<long> calcFieldsSet)
        {
            Log.GetLog().Debug("Entering ReplaceAggregateFunctions, docID: " + item.DocID + ", fieldID: " + fieldID + ", formula: " + formula);

            formula = ReplaceSum(delegateID, fieldID, item, formula, itemsDic, ref isSubItemsCalculated, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet);

            formula = ReplaceAvg(delegateID, fieldID, item, formula, itemsDic, ref isSubItemsCalculated, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet);

            formula = ReplaceMax(delegateID, fieldID, item, formula, itemsDic, ref isSubItemsCalculated, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet);

            formula = ReplaceMin(delegateID, fieldID, item, formula, itemsDic, ref isSubItemsCalculated, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet);

            //use ReplaceCount before ReplaceCountValue cause "count" matches "countvalue(" too
            formula = ReplaceCount(delegateID, fieldID, item, formula, itemsDic, ref isSubItemsCalculated);

            formula = ReplaceCountValue(delegateID, fieldID, item, formula, itemsDic, ref isSubItemsCalculated);

            formula = ReplaceConcat(delegateID, fieldID, item, formula, itemsDic, ref isSubItemsCalculated, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet);

            Log.GetLog().Debug("Exiting ReplaceAggregateFunctions, formula: " + formula);
            return formula;
        }

        /// <summary>
        /// Gathers the values named by an aggregate's comma-separated bookmarks, grouped by the
        /// document they were read from. [abc_ bookmarks read sub-items, [abr_ bookmarks read
        /// linked documents and [ab_ bookmarks read the item itself; any other argument is ignored.
        /// Values from several bookmarks on the same DocID go into one list.
        /// </summary>
        private Dictionary<Item, List<string>> GetAllItemsValues(string innerStrings, string formula, Item item, long fieldID, long delegateID, string bookmarkString, List<string> illegalValues, Dictionary<long, Item> itemsDic, ref bool isSubItemsCalculated, Dictionary<long, Field> calculatedFieldsDic, Dictionary<string, FieldsRelation> calculatedFieldRelationsDic, ref HashSet<long> calcFieldsSet, bool GetWholeValue = false)
        {
            List<string> listRes = new List<string>();
            Dictionary<Item, List<string>> allItemValues = new Dictionary<Item, List<string>>();

            // Splitting honours "{...}" lists, so "[abc_1]{0,5}" stays one bookmark.
            List<string> bookmarks = GetBookmarksList(innerStrings);

            foreach (var innerString in bookmarks)
            {
                if (innerString.StartsWith("[abc_"))
                {
                    Log.GetLog().Debug("Replacing ABC bookmarks in " + innerString);
                    // GetWholeValue is forwarded, so CONCAT receives display text rather than
                    // numbers.
                    ReplaceABCBookmarks(delegateID, fieldID, item, formula, innerString, bookmarkString, illegalValues, itemsDic, ref isSubItemsCalculated, allItemValues, GetWholeValue);
                }
                else if(innerString.StartsWith("[abr_"))
                {
                    Log.GetLog().Debug("Replacing ABR bookmarks in " + innerString);
                    ReplaceABRBookmarks(delegateID, fieldID, item, formula, innerString, bookmarkString, illegalValues, allItemValues, itemsDic);
                }
                else if (innerString.StartsWith("[ab_"))
                {
                    Log.GetLog().Debug("Replacing AB bookmarks in " + innerString);
                    // The item's own values are filed under the first key with the item's DocID,
                    // creating one when needed.
                    listRes = ReplaceABBookmarks(delegateID, fieldID, item, formula, innerString, bookmarkString, illegalValues, itemsDic, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet, GetWholeValue);
                    
                    Log.GetLog().Debug("AB bookmarks in " + innerString + " + replaced, new formula: " + String.Join(",", listRes));
                    Item key = allItemValues.Keys.FirstOrDefault(i => i.DocID == item.DocID);
                    if (key == null)
                    {
                        allItemValues.Add(item, new List<string>());
                        key = item;
                    }
                    allItemValues[key].AddRange(listRes);
                }
            }
            return allItemValues;
        }

        /// <summary>
        /// Splits on commas but rejoins the pieces inside a "{...}" list. Example:
        /// "[abc_1]{0,5},[ab_2]" splits into "[abc_1]{0", "5}" and "[ab_2]". The first two rejoin
        /// into "[abc_1]{0,5}", giving two bookmarks. Bookmarks outside a list are trimmed.
        /// </summary>
        private List<string> GetBookmarksList(string innerStrings)
        {
            List<string> bookmarks = new List<string>();
            var splits = innerStrings.Split(',');
            bool isInParams = false;
            string param = "";

            for (int i = 0; i < splits.Length; i++)
            {
                var s = splits[i];
                string trimmed = s.Trim();
                if (!isInParams)
                {
                    if (trimmed.Contains("{"))
                    {
                        isInParams = true; //Parameters tag found
                        param = s;
                    }
                    else
                    {
                        bookmarks.Add(trimmed); // Adding non Parameters tag
                    }

                }
                else
                {
                    param = param + "," + trimmed;
                    if (s.Contains("}"))
                    {
                        isInParams = false; //Parameters tag ended
                        bookmarks.Add(param);
                    }

                }

            }

            // A single piece holding both braces, e.g. "[abc_1]{0}", opens a list inside the loop
            // but never reaches the closing branch, so it is added here.
            if ((splits.Length == 1) && isInParams && (splits[0].Contains("}")))
            {
                bookmarks.Add(param);
            }

            return bookmarks;
        }

        /// <summary>
        /// Expands each CONCAT into the joined display text of its bookmarks, keeping the text
        /// between bookmarks as a per-document separator. Example: "concat([ab_5] - [ab_6])" splits
        /// on brackets into "", "ab_5", " - ", "ab_6", "", so the item contributes v5 + " - " + v6.
        /// </summary>
        private string ReplaceConcat(long delegateID, long fieldID, Item item, string formula, Dictionary<long, Item> itemsDic, ref bool isSubItemsCalculated, Dictionary<long, Field> calculatedFieldsDic, Dictionary<string, FieldsRelation> calculatedFieldRelationsDic, ref HashSet<long> calcFieldsSet)
        {
            Log.GetLog().Debug("Entering ReplaceConcat, docID: " + item.DocID + ", fieldID: " + fieldID + ", formula: " + formula);
            if (formula.Contains("concat("))
            {
                while (formula.Contains("concat("))
                {
                    List<string> illegalValues;
                    Log.GetLog().Debug("Getting Concat bookmark string from: " + formula);

                    // The call runs from "concat(" to the first ")", so its arguments cannot
                    // contain parentheses.
                    string bookmarkString = GetBookmarkString(formula, fieldID, "concat(", ")", out illegalValues);

                    Log.GetLog().Debug("bookmark string is: " + bookmarkString);

                    string innerStrings = bookmarkString.Replace("concat(", "").Replace(")", "");
                    var innerStringsSplit = innerStrings.Split(new string[] { "[", "]" }, StringSplitOptions.None).ToList();

                    Dictionary<Item, List<string>> allItemValues = new Dictionary<Item, List<string>>();

                    string spaces = "";
                    foreach (var innerString in innerStringsSplit)
                    {
                        if (innerString.StartsWith("ab"))
                        {
                            // Each bookmark is evaluated on its own with whole values; several
                            // values from one document are joined with commas.
                            var res = GetAllItemsValues("[" + innerString + "]", formula, item, fieldID, delegateID, "", new List<string> { }, itemsDic, ref isSubItemsCalculated, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet, true);
                            foreach (var itemValue in res)
                            {
                                if (!allItemValues.ContainsKey(itemValue.Key))
                                {
                                    allItemValues.Add(itemValue.Key, new List<string> { "" } );
                                }
                                List<string> values = allItemValues[itemValue.Key];
                                // A new document starts from "" and collects separator plus
                                // values; the separator is reset after each bookmark.
                                values[0] = values[0] + spaces + string.Join(",", itemValue.Value);
                            }

                            spaces = "";
                        }
                        else
                        {
                            spaces += innerString;
                        }

                    }

                    if (!string.IsNullOrEmpty(bookmarkString) && formula.IndexOf(bookmarkString) < 0)
                    {
                        Log.GetLog().Error("IllegalFormula formula: " + formula + " , bookmarkString : " + bookmarkString);
                        throw new Exception(Strings.IllegalFormula);
                    }

                    List<string> vs = allItemValues.SelectMany(i => i.Value).ToList();
                    // Empty pieces are dropped before StripHtml runs, so a document with no text
                    // adds no extra comma.
                    vs = vs.Where(v => !string.IsNullOrEmpty(v)).Select(v => StripHtml(v)).ToList();
                    if (vs.Count > 0)
                    {
                        // Pieces from all documents are joined with ", ", and the surrounding
                        // spaces keep the text apart from neighbouring formula text.
                        formula = formula.Replace(bookmarkString, " " + string.Join(", ", vs) + " ");
                    }
                    else
                    {
                        // With no pieces the call is removed entirely, leaving the surrounding
                        // text.
                        formula = formula.Replace(bookmarkString, "");
                    }
                }
            }

            Log.GetLog().Debug("Exiting ReplaceConcat, formula: " + formula);
            return formula;
        }




        /// <summary>
        /// Expands each "countvalue(fieldID,value,source,...)" into a sum of ones and zeros, one
        /// per document whose field fieldID equals value. Sources are abc (sub-items),
        /// abr_&lt;id&gt; (documents linked through field &lt;id&gt;), abp (parents) and ab (the
        /// item). Example: "countvalue(12,5,abc)" over three sub-items, two holding 5 in number
        /// field 12, gives "((1)+(1)+(0))".
        /// </summary>
        private string ReplaceCountValue(long delegateID, long fieldID, Item item, string formula, Dictionary<long, Item> itemsDic, ref bool isSubItemsCalculated)
        {
            var s = String.Empty;
            Log.GetLog().Debug("Entering ReplaceCountValue, docID: " + item.DocID + ", fieldID: " + fieldID + ", formula: " + formula);
            if (formula.Contains("countvalue("))
            {
                while (formula.Contains("countvalue("))
                {
                    List<string> listRes = new List<string>();

                    int start = formula.ToLower().IndexOf("countvalue(");
                    string subString = formula.Substring(start);
                    int lastIndex = subString.ToLower().IndexOf(")") + 1;
                    string bookmarkString = subString.Substring(0, lastIndex);

                    string innerStrings = bookmarkString.Replace("countvalue(", "").Replace(")", "");
                    string lastItemFormula = "";

                    //If formula contain last format
                    if (formula.IndexOf("countvalue(last") == formula.IndexOf("countvalue"))
                    {
                        // When the first countvalue call carries a last_... filter, the filter
                        // name is cut out of the arguments, and one more ")" extends the replaced
                        // span to cover the filter's own parenthesis.
                        lastItemFormula = GetLastFormula(subString);
                        innerStrings = ReplaceLastFormula(innerStrings);
                        bookmarkString += ")";
                    }

                    var countInnerStrings = innerStrings.Split(',');
                    // The first argument must be a number; long.Parse throws otherwise, and the
                    // formula evaluates to "0".
                    long fieldIDToReplace = long.Parse(countInnerStrings[0]);

                    var fieldToReplace = TemplatesFields.FieldsDic.ContainsKey(fieldIDToReplace) ? TemplatesFields.FieldsDic[fieldIDToReplace] : null;

                    string Value = countInnerStrings[1];
                    // Preparing Dictionary of values
                    Dictionary<Item, List<string>> allItemValues = new Dictionary<Item, List<string>>();
                    for (int i = 2; i < countInnerStrings.Length; i++)
                    {
                        // abc, abr_ and abp are tested before the bare ab because each of them
                        // also starts with "ab"; for abc, abp and ab only the prefix matters, and
                        // the field always comes from the first argument.
                        if (countInnerStrings[i].StartsWith("abc"))
                        {
                            Log.GetLog().Debug("Replacing ABC bookmarks in " + countInnerStrings[i]);
                            ReturnABCCount(delegateID, fieldID, item, itemsDic, fieldToReplace, Value, allItemValues);
                        }
                        else if (countInnerStrings[i].StartsWith("abr_"))
                        {
                            Log.GetLog().Debug("Replacing ABR bookmarks in " + countInnerStrings[i]);
                            long innerFieldID;
                            string innerFieldsIDString = countInnerStrings[i].Substring(countInnerStrings[i].IndexOf('_') + 1);
                            if (long.TryParse(innerFieldsIDString, out innerFieldID))
                            {
                                ReturnABRCount(delegateID, fieldID, item, innerFieldID, fieldToReplace, Value, allItemValues, itemsDic);
                            }
                            else
                            {
                                Log.GetLog().Debug("Cannot parse fieldRelationID " + innerFieldsIDString);
                            }
                        }
                        else if (countInnerStrings[i].StartsWith("abp"))
                        {
                            Log.GetLog().Debug("Replacing ABP bookmarks in " + countInnerStrings[i]);
                            ReturnABPCount(item, fieldToReplace, Value, ref itemsDic, allItemValues, countInnerStrings[i]);
                        }
                        else if (countInnerStrings[i].StartsWith("ab"))
                        {
                            Log.GetLog().Debug("Replacing AB bookmarks in " + countInnerStrings[i]);
                            s = ReturnABCount(item, fieldToReplace, Value);

                            if (!allItemValues.ContainsKey(item))
                            {
                                allItemValues[item] = new List<string>();
                            }
                            allItemValues[item].Add(s);
                            Log.GetLog().Debug("AB bookmarks in " + countInnerStrings[i] + " + replaced, new formula: " + s);
                        }
                    }

                    // The optional last_... filter picks which documents count, then each
                    // per-document one or zero is parenthesised.
                    listRes = GetValuesToLastItems(lastItemFormula, allItemValues).Select(i => "(" + i + ")").ToList();

                    if (!string.IsNullOrEmpty(bookmarkString) && formula.IndexOf(bookmarkString) < 0)
                    {
                        Log.GetLog().Error("IllegalFormula formula: " + formula + ", bookmarkString : " + bookmarkString);
                        throw new Exception(Strings.IllegalFormula);
                    }

                    //Creating  formula
                    if (listRes.Count > 0)
                    {
                        formula = formula.Replace(bookmarkString, "(" + string.Join("+", listRes) + ")");
                    }
                    else
                    {
                        formula = formula.Replace(bookmarkString, "0");
                    }
                }
            }

            Log.GetLog().Debug("Exiting ReplaceCountValue, formula: " + formula);
            return formula;
        }

        /// <summary>
        /// Same shape as COUNTVALUE but without a value argument: "count(fieldID,source,...)"
        /// counts documents whose field fieldID is non-empty. Example: "count(12,abp)" with two
        /// parents, only one of them holding a value in field 12, becomes "((1)+(0))".
        /// </summary>
        private string ReplaceCount(long delegateID, long fieldID, Item item, string formula, Dictionary<long, Item> itemsDic, ref bool isSubItemsCalculated)
        {
            var s = String.Empty;
            Log.GetLog().Debug("Entering ReplaceCount, docID: " + item.DocID + ", fieldID: " + fieldID + ", formula: " + formula);
            if (formula.Contains("count("))
            {
                while (formula.Contains("count("))
                {
                    List<string> listRes = new List<string>();

                    int start = formula.ToLower().IndexOf("count(");
                    string subString = formula.Substring(start);
                    int lastIndex = subString.ToLower().IndexOf(")") + 1;
                    string bookmarkString = subString.Substring(0, lastIndex);

                    string innerStrings = bookmarkString.Replace("count(", "").Replace(")", "");
                    string lastItemFormula = "";

                    //If formula contain last format
                    if (formula.IndexOf("count(last") == formula.IndexOf("count"))
                    {
                        lastItemFormula = GetLastFormula(subString);
                        innerStrings = ReplaceLastFormula(innerStrings);
                        bookmarkString += ")";
                    }

                    var countInnerStrings = innerStrings.Split(',');

                    // Preparing Dictionary of values
                    Dictionary<Item, List<string>> allItemValues = new Dictionary<Item, List<string>>();
                    long fieldIDToReplace = long.Parse(countInnerStrings[0]);
                    var fieldToReplace = TemplatesFields.FieldsDic.ContainsKey(fieldIDToReplace) ? TemplatesFields.FieldsDic[fieldIDToReplace] : null;

                    for (int i = 1; i < countInnerStrings.Length; i++)
                    {
                        if (countInnerStrings[i].StartsWith("abc"))
                        {
                            Log.GetLog().Debug("Replacing ABC bookmarks in " + countInnerStrings[i]);
                            ReturnABCCount(delegateID, fieldID, item, itemsDic, fieldToReplace, String.Empty, allItemValues);
                        }
                        else if (countInnerStrings[i].StartsWith("abr_"))
                        {
                            Log.GetLog().Debug("Replacing ABR bookmarks in " + countInnerStrings[i]);
                            long innerFieldID;
                            string innerFieldsIDString = countInnerStrings[i].Substring(countInnerStrings[i].IndexOf('_') + 1);
                            if (long.TryParse(innerFieldsIDString, out innerFieldID))
                            {
                                ReturnABRCount(delegateID, fieldID, item, innerFieldID, fieldToReplace, String.Empty, allItemValues, itemsDic);
                            }
                            else
                            {
                                Log.GetLog().Debug("Cannot parse fieldRelationID " + innerFieldsIDString);
                            }
                        }
                        else if (countInnerStrings[i].StartsWith("abp"))
                        {
                            Log.GetLog().Debug("Replacing ABP bookmarks in " + countInnerStrings[i]);
                            ReturnABPCount(item, fieldToReplace, string.Empty, ref itemsDic, allItemValues, countInnerStrings[i]);
                        }
                        else if (countInnerStrings[i].StartsWith("ab"))
                        {
                            Log.GetLog().Debug("Replacing AB bookmarks in " + countInnerStrings[i]);
                            s = ReturnABCount(item, fieldToReplace, String.Empty);

                            if (!allItemValues.ContainsKey(item))
                            {
                                allItemValues[item] = new List<string>();
                            }
                            allItemValues[item].Add(s);
                            Log.GetLog().Debug("AB bookmarks in " + countInnerStrings[i] + " + replaced, new formula: " + s);
                        }
                    }

                    listRes = GetValuesToLastItems(lastItemFormula, allItemValues).Select(i => "(" + i + ")").ToList();

                    if (!string.IsNullOrEmpty(bookmarkString) && formula.IndexOf(bookmarkString) < 0)
                    {
                        Log.GetLog().Error("IllegalFormula formula: " + formula + ", bookmarkString : " + bookmarkString);
                        throw new Exception(Strings.IllegalFormula);
                    }

                    //Creating  formula
                    if (listRes.Count > 0)
                    {
                        formula = formula.Replace(bookmarkString, "(" + string.Join("+", listRes) + ")");
                    }
                    else
                    {
                        formula = formula.Replace(bookmarkString, "0");
                    }
                }
            }

            Log.GetLog().Debug("Exiting ReplaceCount, formula: " + formula);
            return formula;
        }

        /// <summary>
        /// Returns 1 when item has a non-empty value for field and either no Value is asked or the
        /// value matches Value; otherwise 0. Dates and numbers compare after parsing, so "5.0"
        /// matches "5". Single-line text and hyperlinks compare as written. A multiple choice
        /// compares its lookup's Key. A combo box matches when any selected lookup's Key equals
        /// Value. Other types never match a Value.
        /// </summary>
        private long ReturnCount(Item item, Field field, string Value)
        {
            FieldValue fieldValue = item.FieldsValues.Where(i => i.FieldID == field.FieldID).FirstOrDefault();
            string CalculateValue = String.Empty;
            if (fieldValue != null)
            {
                if (!string.IsNullOrEmpty(fieldValue.Value))
                {
                    if (String.IsNullOrEmpty(Value))
                    {
                        return 1;
                    }

                    switch (field.DataType)
                    {
                        case (int)DataTypesEnum.DateOnly:
                            CalculateValue = fieldValue.Value;
                            // DateTime.Parse throws on text that is not a date, and
                            // GetCalculatedValue then returns "0".
                            if (DateTime.Parse(CalculateValue) == DateTime.Parse(Value))
                            {
                                CalculateValue = Value;
                            }
                            break;

                        case (int)DataTypesEnum.SingleLineText:
                        case (int)DataTypesEnum.HyperLink:
                            CalculateValue = fieldValue.Value;
                            break;

                        case (int)DataTypesEnum.Number:
                            CalculateValue = fieldValue.Value;
                            if (float.Parse(CalculateValue) == float.Parse(Value))
                            {
                                CalculateValue = Value;
                            }
                            break;

                        case (int)DataTypesEnum.MultipleChoice:
                            string fieldValueKey = fieldValue.Key;
                            if (!String.IsNullOrEmpty(fieldValueKey))
                            {
                                long lookID;
                                if (Int64.TryParse(fieldValueKey, out lookID))
                                {
                                    Field lookUpField = TemplatesFields.FieldsDic.ContainsKey(fieldValue.FieldID) ? TemplatesFields.FieldsDic[fieldValue.FieldID] : null;
                                    if (lookUpField != null)
                                    {
                                        Log.GetLog().Debug("Getting lookup value " + lookID);
                                        // The selected lookup is found by the ID stored in Key; a
                                        // Key that is not a number, or names no lookup, leaves the
                                        // value unmatched.
                                        LookupValue lv = lookUpField.LookupValues.Find(lv1 => lv1.ID == lookID);
                                        if (lv != null)
                                        {
                                            CalculateValue = lv.Key;
                                        }
                                    }
                                }
                            }
                            break;

                        case (int)DataTypesEnum.ComboBox:
                            string fieldValueKeys = fieldValue.Key;
                            if (!string.IsNullOrEmpty(fieldValueKeys))
                            {
                                // Key holds comma-separated lookup IDs; the loop stops at the
                                // first one whose lookup Key equals Value.
                                string[] keys = fieldValueKeys.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (string key in keys)
                                {
                                    long lookID;
                                    if (Int64.TryParse(key, out lookID))
                                    {
                                        Field lookUpField = TemplatesFields.FieldsDic.ContainsKey(fieldValue.FieldID) ? TemplatesFields.FieldsDic[fieldValue.FieldID] : null;
                                        if (lookUpField != null)
                                        {
                                            Log.GetLog().Debug("Getting lookup value " + lookID);
                                            LookupValue lv = lookUpField.LookupValues.Find(lv1 => lv1.ID == lookID);
                                            if (lv != null)
                                            {
                                                if (lv.Key == Value)
                                                {
                                                    CalculateValue = lv.Key;
                                                    break;
                                                }

                                            }
                                        }

                                    }
                                }
                            }
                            break;
                    }
                    if (CalculateValue == Value)
                    {
                        return 1;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Adds one count of one or zero per parent of item, loading the parents through
        /// ItemCacheHelper with the shared cache and grouping them by DocID in allItemValues. An
        /// item with no parents adds nothing.
        /// </summary>
        private void ReturnABPCount(Item item, Field field, string Value, ref Dictionary<long, Item> itemsDic, Dictionary<Item, List<string>> allItemValues, string innerStrings)
        {
            Log.GetLog().Debug("Entering ReturnABPCount, docID: " + item.DocID + ", relation fieldID: " + field.FieldID + ", with value " + (String.IsNullOrEmpty(Value) ? "" : Value));
            long s = 0;
            if (item.ParentItems != null && item.ParentItems.Count > 0)
            {
                List<long> parentIDs = item.ParentItems.Select(x => x.DocID).ToList<long>();

                Log.GetLog().DebugFormat("Getting parent items for {0}", item.DocID);
                List<Item> parentItems = ItemCacheHelper.GetItems(parentIDs, ref itemsDic);

                foreach (Item parentItem in parentItems)
                {
                    Log.GetLog().DebugFormat("Getting value from parent item {0}", parentItem.DocID);
                    long p1 = ReturnCount(parentItem, field, Value);

                    Item key = allItemValues.Keys.FirstOrDefault(i => i.DocID == parentItem.DocID);
                    if (key == null)
                    {
                        allItemValues[parentItem] = new List<string>();
                        key = parentItem;
                    }
                    allItemValues[key].Add(p1.ToString());

                    Log.GetLog().Debug("ABP bookmarks in " + innerStrings + " + replaced, new formula: " + p1.ToString());

                }
            }

            Log.GetLog().DebugFormat("Exiting ReturnABPCount, with count: {0}", s);
        }

        /// <summary>
        /// Reads field fieldIDToReplace of item as a list of links separated by "||". Each link is
        /// split on "|", and its second part is taken as a document ID. Example:
        /// "x|101||y|102||z|101" yields 101 and 102, with the duplicate dropped. Each linked
        /// document then contributes one count of one or zero for field.
        /// </summary>
        private void ReturnABRCount(long delegateID, long fieldID, Item item, long fieldIDToReplace, Field field, string Value, Dictionary<Item, List<string>> allItemValues, Dictionary<long, Item> itemsDic)
        {
            Log.GetLog().Debug("Entering ReturnABRCount, docID: " + item.DocID + ", relation fieldID: " + fieldIDToReplace + ", fieldID: " + field.FieldID + ", with value " + (String.IsNullOrEmpty(Value) ? "" : Value));
            FieldValue fieldValue = item.FieldsValues.Where(i => i.FieldID == fieldIDToReplace).FirstOrDefault();
            if (fieldValue != null && !string.IsNullOrEmpty(fieldValue.Value))
            {
                string[] relatedItems = fieldValue.Value.Split(new string[] { "||" }, StringSplitOptions.None);

                HashSet<long> relatedDocIDsSet = new HashSet<long>();
                List<long> relatedDocIDs = new List<long>();

                foreach (string ri in relatedItems)
                {
                    string[] docIDDetails = ri.Split(new char[] { '|' });
                    if (docIDDetails.Length > 1)
                    {
                        string docID = docIDDetails[1];
                        long docIDLong;
                        if (long.TryParse(docID, out docIDLong))
                        {
                            if (!relatedDocIDsSet.Contains(docIDLong))
                            {
                                relatedDocIDsSet.Add(docIDLong);
                                relatedDocIDs.Add(docIDLong);
                            }
                        }
                    }
                }

                if (relatedDocIDs.Count > 0)
                {
                    List<Item> relatedItemsList = ItemCacheHelper.GetItems(relatedDocIDs, ref itemsDic);

                    foreach (Item relatedItem in relatedItemsList)
                    {
                        Log.GetLog().DebugFormat("Getting value from related item {0}", relatedItem.DocID);
                        long p = ReturnCount(relatedItem, field, Value);

                        Item key = allItemValues.Keys.FirstOrDefault(i => i.DocID == relatedItem.DocID);
                        if (key == null)
                        {
                            allItemValues[relatedItem] = new List<string>();
                            key = relatedItem;
                        }
                        allItemValues[key].Add(p.ToString());

                    }
                }
            }
        }

        /// <summary>
        /// Count for the item itself, returned as "1" or "0".
        /// </summary>
        private string ReturnABCount(Item item, Field field, string Value)
        {
            Log.GetLog().Debug("Entering ReturnABCount, docID: " + item.DocID + ", fieldID: " + field.FieldID + ", with value " + (String.IsNullOrEmpty(Value) ? "" : Value));
            long s = ReturnCount(item, field, Value);
            Log.GetLog().Debug("Exiting ReturnABCount, with count: " + s);
            return s.ToString();
        }

        /// <summary>
        /// One count of one or zero per entry in item.SubItems, each loaded by DocID through
        /// ItemCacheHelper with the shared cache.
        /// </summary>
        private void ReturnABCCount(long delegateID, long fieldID, Item item, Dictionary<long, Item> itemsDic, Field field, string Value, Dictionary<Item, List<string>> allItemValues)
        {
            Log.GetLog().Debug("Entering ReturnABCCount, docID: " + item.DocID + ", fieldID: " + field.FieldID + ", with value " + (String.IsNullOrEmpty(Value) ? "" : Value));
            if (item.SubItems != null && item.SubItems.Count > 0)
            {
                foreach (var subItemLi in item.SubItems)
                {
                    Item subItem = ItemCacheHelper.GetItem(subItemLi.DocID, ref itemsDic);

                    Log.GetLog().Debug("Getting value from sub item " + subItemLi.DocID);
                    long p = ReturnCount(subItem, field, Value);

                    Item key = allItemValues.Keys.FirstOrDefault(i => i.DocID == subItem.DocID);
                    if (key == null)
                    {
                        allItemValues[subItem] = new List<string>();
                        key = subItem;
                    }
                    allItemValues[key].Add(p.ToString());
                }
            }
        }


        /// <summary>
        /// Expands each SUM into "(v1+v2+...)" with every value parenthesised, e.g. values 2.00 and
        /// 4.00 give "((2.00)+(4.00))"; no values give "0". Values come from GetAllItemsValues,
        /// optionally narrowed by a last_... filter.
        /// </summary>
        private string ReplaceSum(long delegateID, long fieldID, Item item, string formula, Dictionary<long, Item> itemsDic, ref bool isSubItemsCalculated, Dictionary<long, Field> calculatedFieldsDic, Dictionary<string, FieldsRelation> calculatedFieldRelationsDic, ref HashSet<long> calcFieldsSet)
        {
            Log.GetLog().Debug("Entering ReplaceSum, docID: " + item.DocID + ", fieldID: " + fieldID + ", formula: " + formula);
            if (formula.Contains("sum("))
            {
                while (formula.Contains("sum("))
                {
                    List<string> illegalValues, listRes = new List<string>();
                    Log.GetLog().Debug("Getting sum bookmark string from: " + formula);

                    string bookmarkString = GetBookmarkString(formula, fieldID, "sum(", ")", out illegalValues);

                    Log.GetLog().Debug("bookmark string is: " + bookmarkString);
                    string innerStrings = bookmarkString.Replace("sum(", "").Replace(")", "");
                    string lastItemFormula = "";

                    //If formula contain last format
                    if (formula.IndexOf("sum(last") == formula.IndexOf("sum"))
                    {
                        // For "sum(last_3([abc_12]))" this yields "last_3". The located span
                        // "sum(last_3([abc_12])" ends at the first ")", so its arguments become
                        // "[abc_12]" once "last_3(" is cut. One more ")" then extends the span to
                        // the whole call.
                        lastItemFormula = GetLastFormula(formula.Substring(formula.IndexOf("sum(")));
                        innerStrings = ReplaceLastFormula(innerStrings);
                        bookmarkString += ")";
                    }

                    // Preparing Dictionary of values
                    Dictionary<Item, List<string>> allItemValues = new Dictionary<Item, List<string>>();

                    allItemValues = GetAllItemsValues(innerStrings, formula, item, fieldID, delegateID, bookmarkString, illegalValues, itemsDic, ref isSubItemsCalculated, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet);

                    listRes = GetValuesToLastItems(lastItemFormula, allItemValues).Select(i => "(" + i + ")").ToList();

                    // Only reachable when the extra ")" added for a filter is not in the formula;
                    // the formula is then rejected, and GetCalculatedValue returns "0".
                    if (!string.IsNullOrEmpty(bookmarkString) && formula.IndexOf(bookmarkString) < 0)
                    {
                        Log.GetLog().Error("IllegalFormula formula: " + formula + ", bookmarkString: " + bookmarkString);
                        throw new Exception(Strings.IllegalFormula);
                    }

                    //Creating  formula
                    if (listRes.Count > 0)
                    {
                        formula = formula.Replace(bookmarkString, "(" + string.Join("+", listRes) + ")");
                    }
                    else
                    {
                        formula = formula.Replace(bookmarkString, "0");
                    }
                }
            }
            Log.GetLog().Debug("Exiting ReplaceSum, formula: " + formula);
            return formula;
        }

        /// <summary>
        /// Same as SUM but divided by the number of values: 2.00 and 4.00 give
        /// "(((2.00)+(4.00))/2)", which Compute evaluates to 3.
        /// </summary>
        private string ReplaceAvg(long delegateID, long fieldID, Item item, string formula, Dictionary<long, Item> itemsDic, ref bool isSubItemsCalculated, Dictionary<long, Field> calculatedFieldsDic, Dictionary<string, FieldsRelation> calculatedFieldRelationsDic, ref HashSet<long> calcFieldsSet)
        {
            Log.GetLog().Debug("Entering ReplaceAvg, docID: " + item.DocID + ", fieldID: " + fieldID + ", formula: " + formula);
            if (formula.Contains("avg("))
            {
                while (formula.Contains("avg("))
                {
                    List<string> illegalValues, listRes = new List<string>();
                    Log.GetLog().Debug("Getting avg bookmark string from: " + formula);

                    string bookmarkString = GetBookmarkString(formula, fieldID, "avg(", ")", out illegalValues);

                    Log.GetLog().Debug("bookmark string is: " + bookmarkString);
                    string innerStrings = bookmarkString.Replace("avg(", "").Replace(")", "");
                    string lastItemFormula = "";

                    //If formula contain last format
                    if (formula.IndexOf("avg(last") == formula.IndexOf("avg"))
                    {
                        lastItemFormula = GetLastFormula(formula.Substring(formula.IndexOf("avg(")));
                        innerStrings = ReplaceLastFormula(innerStrings);
                        bookmarkString += ")";
                    }

                    // Preparing Dictionary of values
                    Dictionary<Item, List<string>> allItemValues = new Dictionary<Item, List<string>>();

                    allItemValues = GetAllItemsValues(innerStrings, formula, item, fieldID, delegateID, bookmarkString, illegalValues, itemsDic, ref isSubItemsCalculated, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet);

                    listRes = GetValuesToLastItems(lastItemFormula, allItemValues).Select(i => "(" + i + ")").ToList();
                    
                    if (!string.IsNullOrEmpty(bookmarkString) && formula.IndexOf(bookmarkString) < 0)
                    {
                        Log.GetLog().Error("IllegalFormula formula: " + formula + ", bookmarkString: " + bookmarkString);
                        throw new Exception(Strings.IllegalFormula);
                    }

                    //Creating  Avg formula
                    if (listRes.Count > 0)
                    {
                        formula = formula.Replace(bookmarkString, "((" + string.Join("+", listRes) + ")/" + listRes.Count + ")");
                    }
                    else
                    {
                        formula = formula.Replace(bookmarkString, "0");
                    }
                }
            }
            Log.GetLog().Debug("Exiting ReplaceAvg, formula: " + formula);
            return formula;
        }

        /// <summary>
        /// Replaces each MAX with the largest value in parentheses, either as a number or as a
        /// Config.JSONDate date. All values must be of one kind: a mix of dates and numbers
        /// replaces the call with empty text, and no values give "0".
        /// </summary>
        private string ReplaceMax(long delegateID, long fieldID, Item item, string formula, Dictionary<long, Item> itemsDic, ref bool isSubItemsCalculated, Dictionary<long, Field> calculatedFieldsDic, Dictionary<string, FieldsRelation> calculatedFieldRelationsDic, ref HashSet<long> calcFieldsSet)
        {
            Log.GetLog().Debug("Entering ReplaceMax, docID: " + item.DocID + ", fieldID: " + fieldID + ", formula: " + formula);
            if (formula.Contains("max("))
            {
                while (formula.Contains("max("))
                {
                    List<string> illegalValues, listRes = new List<string>();
                    Log.GetLog().Debug("Getting max bookmark string from: " + formula);

                    string bookmarkString = GetBookmarkString(formula, fieldID, "max(", ")", out illegalValues);

                    Log.GetLog().Debug("bookmark string is: " + bookmarkString);
                    string innerStrings = bookmarkString.Replace("max(", "").Replace(")", "");
                    string lastItemFormula = "";

                    //If formula contain last format
                    if (formula.IndexOf("max(last") == formula.IndexOf("max"))
                    {
                        lastItemFormula = GetLastFormula(formula.Substring(formula.IndexOf("max(")));
                        innerStrings = ReplaceLastFormula(innerStrings);
                        bookmarkString += ")";
                    }

                    // Preparing Dictionary of values
                    Dictionary<Item, List<string>> allItemValues = new Dictionary<Item, List<string>>();

                    allItemValues = GetAllItemsValues(innerStrings, formula, item, fieldID, delegateID, bookmarkString, illegalValues, itemsDic, ref isSubItemsCalculated, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet);

                    listRes = GetValuesToLastItems(lastItemFormula, allItemValues).Select(i => "(" + i + ")").ToList();

                    // Preparing values lists by type
                    List<DateTime> listDate;
                    List<decimal> listNumber;
                    // Values arrive wrapped as "(x)"; InitializeValueByType strips one pair before
                    // parsing.
                    InitializeValueByType(listRes, out listDate, out listNumber);
                    
                    if (!string.IsNullOrEmpty(bookmarkString) && formula.IndexOf(bookmarkString) < 0)
                    {
                        Log.GetLog().Error("IllegalFormula formula: " + formula + ", bookmarkString: " + bookmarkString);
                        throw new Exception(Strings.IllegalFormula);
                    }

                    //Creating  Max formula
                    if (listRes.Count > 0)
                    {
                        if (listNumber != null && listNumber.Count > 0)
                        {
                            // The decimal keeps the scale it was parsed with, so 5.00 is printed
                            // as "5.00".
                            formula = formula.Replace(bookmarkString, "(" + listNumber.Max().ToString() + ")");
                        }
                        else if (listDate != null && listDate.Count > 0)
                        {
                            formula = formula.Replace(bookmarkString, "(" + listDate.Max().ToString(Config.JSONDate) + ")");
                        }
                        else
                        {
                            Log.GetLog().Debug("There is a calculation field that is not of the same type");
                            formula = formula.Replace(bookmarkString, "");
                        }
                    }
                    else
                    {
                        formula = formula.Replace(bookmarkString, "0");
                    }
                }
            }
            Log.GetLog().Debug("Exiting ReplaceMax, formula: " + formula);
            return formula;
        }

        /// <summary>
        /// Mirror of MAX using the smallest value; here the values are passed on without extra
        /// parentheses.
        /// </summary>
        private string ReplaceMin(long delegateID, long fieldID, Item item, string formula, Dictionary<long, Item> itemsDic, ref bool isSubItemsCalculated, Dictionary<long, Field> calculatedFieldsDic, Dictionary<string, FieldsRelation> calculatedFieldRelationsDic, ref HashSet<long> calcFieldsSet)
        {
            Log.GetLog().Debug("Entering ReplaceMin, docID: " + item.DocID + ", fieldID: " + fieldID + ", formula: " + formula);
            if (formula.Contains("min("))
            {
                while (formula.Contains("min("))
                {
                    List<string> illegalValues, listRes = new List<string>();
                    Log.GetLog().Debug("Getting min bookmark string from: " + formula);

                    string bookmarkString = GetBookmarkString(formula, fieldID, "min(", ")", out illegalValues);

                    Log.GetLog().Debug("bookmark string is: " + bookmarkString);
                    string innerStrings =  bookmarkString.Replace("min(", "").Replace(")", "");
                    string lastItemFormula = "";

                    //If formula contain last format
                    if (formula.IndexOf("min(last") == formula.IndexOf("min"))
                    {
                        lastItemFormula = GetLastFormula(formula.Substring(formula.IndexOf("min(")));
                        innerStrings = ReplaceLastFormula(innerStrings);
                        bookmarkString += ")";
                    }

                    // Preparing Dictionary of values
                    Dictionary<Item, List<string>> allItemValues = new Dictionary<Item, List<string>>();

                    allItemValues = GetAllItemsValues(innerStrings, formula, item, fieldID, delegateID, bookmarkString, illegalValues, itemsDic, ref isSubItemsCalculated, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet);

                    listRes = GetValuesToLastItems(lastItemFormula, allItemValues).Select(i => i).ToList();

                    // Preparing values lists by type
                    List<DateTime> listDate;
                    List<decimal> listNumber;
                    InitializeValueByType(listRes, out listDate, out listNumber);

                    if (!string.IsNullOrEmpty(bookmarkString) && formula.IndexOf(bookmarkString) < 0)
                    {
                        Log.GetLog().Error("IllegalFormula formula: " + formula + ", bookmarkString: " + bookmarkString);
                        throw new Exception(Strings.IllegalFormula);
                    }
                    //Creating  Min formula
                    if (listRes.Count > 0)
                    {
                        if (listNumber != null && listNumber.Count > 0)
                        {
                            formula = formula.Replace(bookmarkString, "(" + listNumber.Min().ToString() + ")");
                        }
                        else if (listDate != null && listDate.Count > 0)
                        {
                            formula = formula.Replace(bookmarkString, "(" + listDate.Min().ToString(Config.JSONDate) + ")");
                        }
                        else
                        {
                            Log.GetLog().Debug("There is a calculation field that is not of the same type");
                            formula = formula.Replace(bookmarkString, "");
                        }
                    }
                    else
                    {
                        formula = formula.Replace(bookmarkString, "0");
                    }

                }
            }
            Log.GetLog().Debug("Exiting ReplaceMin, formula: " + formula);
            return formula;
        }

        /// <summary>
        /// Sorts values into dates (Config.JSONDate) and decimals, after stripping one outer pair
        /// of parentheses. As soon as both kinds appear, both lists become null. Text that is
        /// neither throws from decimal.Parse, which ends the evaluation with "0". Example:
        /// ["(3.00)","(5.00)"] gives the numbers 3 and 5.
        /// </summary>
        private void InitializeValueByType(List<string> formula, out List<DateTime> listDate, out List<decimal> listNumber)
        {
            listDate = new List<DateTime>();
            listNumber = new List<decimal>();
            foreach (var s in formula)
            {
                DateTime dt;
                string valueToCheck = s;
                // Only a value that both starts with "(" and ends with ")" is unwrapped; bare
                // values are parsed as they are.
                if (s != null && s.IndexOf("(") == 0 && s.IndexOf(")") == s.Length - 1)
                    valueToCheck = s.Substring(1, s.Length - 2);
                if (DateTime.TryParseExact(valueToCheck, Config.JSONDate, null, DateTimeStyles.None, out dt))
                {
                    if (listNumber.Count > 0)
                    {
                        listNumber = null;
                        listDate = null;
                        return;
                    }
                    listDate.Add(dt);
                }
                else
                {
                    if (listDate.Count > 0)
                    {
                        listNumber = null;
                        listDate = null;
                        return;
                    }
                    listNumber.Add(decimal.Parse(valueToCheck));
                }
            }
        }

        /// <summary>
        /// Returns the filter name between "(last_" and the next "(", e.g. "last_3" from
        /// "sum(last_3([abc_12]))", or null when there is none; GetValuesToLastItems treats null as
        /// no filter.
        /// </summary>
        private string GetLastFormula(string formula)
        {
            int start = formula.IndexOf("(last_");
            string lastItemFormula = null;
            if (start > -1)
            {
                int end = formula.IndexOf("(", start + 1);
                lastItemFormula = formula.Substring(start + 1, end - start - 1);
            }
            return lastItemFormula;
        }

        /// <summary>
        /// Cuts "last_...(" out of the argument text, e.g. "last_3([abc_12]" becomes "[abc_12]";
        /// text without "last_" is returned unchanged.
        /// </summary>
        private string ReplaceLastFormula(string formula)
        {
            int subStart = formula.IndexOf("last_");
            if (subStart > -1)
            {
                int subEnd = formula.IndexOf("(", subStart + 1) + 1;
                formula = formula.Substring(0, subStart) + formula.Substring(subEnd);
            }
            return formula;
        }

        /// <summary>
        /// Returns the values of the [ab_N] bookmark at the start of innerString, read from item
        /// itself. A calculated field N is calculated first if not yet done, and a missing or
        /// excluded value yields ["0"]. The loop strips each bookmark and its "{...}" list until
        /// none remains, so the list returned belongs to the last bookmark handled.
        /// </summary>
        private List<string> ReplaceABBookmarks(long delegateID, long fieldID, Item item, string formula, string innerString, string bookmarkString, List<string> illegalValues, Dictionary<long, Item> itemsDic, Dictionary<long, Field> calculatedFieldsDic, Dictionary<string, FieldsRelation> calculatedFieldRelationsDic, ref HashSet<long> calcFieldsSet, bool GetWholeValue = false)
        {
            Log.GetLog().Debug("Entering ReplaceABBookmarks, docID: " + item.DocID + ", fieldID: " + fieldID + ", formula: " + formula + ", innerString: " + innerString + ", bookmarkString: " + bookmarkString);

            List<string> listRes = new List<string>();

            if (innerString.Contains("[ab_"))
            {
                Log.GetLog().Debug("innerString " + innerString + " contains abr bookmarks");

                while (innerString.Contains("[ab_"))
                {
                    Log.GetLog().Debug("getting link field bookmark string");

                    string ABBookmarkString = GetBookmarkString(innerString, fieldID, "[ab_", "]", out illegalValues);
                    Log.GetLog().Debug("ABBookmarkString: " + ABBookmarkString);

                    long fieldIDToReplace;
                    // calcFieldsSet is passed on, so a calculated dependency is computed once per
                    // top-level call.
                    Dictionary<Item, List<string>> fieldValues = GetFieldValuesForBookmark(delegateID, fieldID, innerString, item, itemsDic, "[ab_", "]", illegalValues, false, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet, out fieldIDToReplace, GetWholeValue);
                    Log.GetLog().Debug("Getting field values for bookmark " + ABBookmarkString);
                    
                    if (fieldValues != null && fieldValues.Count > 0)
                    {
                        // Only the first list is used; for [ab_ bookmarks the dictionary holds at
                        // most the item itself.
                        listRes = fieldValues.Values.ToList()[0];
                        Log.GetLog().Debug("field values are: " + listRes);
                    }
                    else
                    {
                        Log.GetLog().Debug("couldn't get field value for bookmark " + ABBookmarkString);
                        listRes = new List<string> { "0" };
                    }

                    Log.GetLog().Debug("replacing " + ABBookmarkString + " with " + listRes + " in formula: " + innerString);
                    innerString = innerString.Replace(ABBookmarkString, "");
                    if (illegalValues.Count > 0)
                    {
                        innerString = innerString.Replace("{" + string.Join(",", illegalValues) + "}", "");
                    }
                    Log.GetLog().Debug("replacing " + bookmarkString + " with " + innerString + " in formula: " + formula);
                    formula = innerString;
                    Log.GetLog().Debug("formula after replacement: " + formula);
                }
            }
            else
            {
                Log.GetLog().Debug("field " + fieldID + " doesn't contain ABC bookmarks");
            }

            Log.GetLog().Debug("Exiting ReplaceABRBookmarks, formula: " + formula);
            return listRes;
        }
        /// <summary>
        /// Collects field N from every sub-item named by the [abc_N] bookmark in innerString, and
        /// merges the values into allItemValues by DocID. It also sets the caller's
        /// isSubItemsCalculated flag.
        /// </summary>
        private void ReplaceABCBookmarks(long delegateID, long fieldID, Item item, 
                                            string formula, string innerString, string bookmarkString, 
                                            List<string> illegalValues, 
                                            Dictionary<long, Item> itemsDic, ref bool isSubItemsCalculated, 
                                            Dictionary<Item, List<string>> allItemValues,
                                            bool GetWholeValue = false)
        {
            bool isChild = true;

            string origInnerString = innerString;
            Log.GetLog().Debug("Entering ReplaceABCBookmarks, docID: " + item.DocID + ", fieldID: " + fieldID + ", formula: " + formula + ", innerString: " + innerString + ", bookmarkString: " + bookmarkString);
            
            if (innerString.Contains("[abc_"))
            {
                Log.GetLog().Debug("innerString " + innerString + " contains abc bookmarks");

                while (innerString.Contains("[abc_"))
                {
                    Log.GetLog().Debug("getting child bookmark string");

                    // isChild is always true here, so any ABC bookmark sets the caller's flag.
                    isSubItemsCalculated = isSubItemsCalculated || isChild;

                    string childBookmarkString = GetBookmarkString(innerString, fieldID, "[abc_", "]", out illegalValues);
                    Log.GetLog().Debug("childBookmarkString: " + childBookmarkString);

                    long fieldIDToReplace;
                    HashSet<long> calcFieldsSetLocal = null;
                    // Null calculation dictionaries and a null set mean nothing is recalculated on
                    // the way; each sub-item's fields are read as stored.
                    Dictionary<Item, List<string>> innerValues = GetFieldValuesForBookmark(delegateID, fieldID, innerString, item, itemsDic, "[abc_", "]", illegalValues, isChild, null, null, ref calcFieldsSetLocal, out fieldIDToReplace, GetWholeValue);
                    Log.GetLog().Debug("Getting field values for bookmark " + childBookmarkString);
                    if (innerValues != null && innerValues.Count > 0)
                    {
                        foreach(var itemValue in innerValues)
                        {
                            //check if this subitem is already in allItemValues dictionary
                            Item key = allItemValues.Keys.FirstOrDefault(i => i.DocID == itemValue.Key.DocID);
                            if (key == null)
                            {
                                allItemValues.Add(itemValue.Key, new List<string>());
                                key = itemValue.Key;
                            }
                            Log.GetLog().Debug("ABC bookmarks in " + origInnerString + " + replaced, new formula: " + itemValue.Value);
                            allItemValues[key].AddRange(itemValue.Value);
                        }
                    }
                    else
                    {
                        Log.GetLog().Debug("couldn't get field value for bookmark " + childBookmarkString);
                    }

                    // Every copy of this bookmark is stripped, then its "{...}" list, so the loop
                    // moves on to the next [abc_ bookmark or ends.
                    innerString = innerString.Replace(childBookmarkString, "");
                    if (illegalValues.Count > 0)
                    {
                        innerString = innerString.Replace("{" + string.Join(",", illegalValues) + "}", "");
                    }
                    Log.GetLog().Debug("replacing " + bookmarkString + " with " + innerString + " in formula: " + formula);
                    formula = innerString;
                    Log.GetLog().Debug("formula after replacement: " + formula);
                }
            }
            else
            {
                Log.GetLog().Debug("field " + fieldID + " doesn't contain ABC bookmarks");

            }

            Log.GetLog().Debug("Exiting ReplaceABCBookmarks, formula: " + formula);
        }

        /// <summary>
        /// For "[abr_L_F]", collects field F of every document linked through item's field L,
        /// merged into allItemValues by DocID. Example: "[abr_7_9]" reads the links from field 7
        /// and the values of field 9.
        /// </summary>
        private void ReplaceABRBookmarks(long delegateID, long fieldID, Item item, string formula, string innerString, string bookmarkString, List<string> illegalValues, Dictionary<Item, List<string>> allItemValues, Dictionary<long, Item> itemsDic)
        {
            Log.GetLog().Debug("Entering ReplaceABRBookmarks, docID: " + item.DocID + ", fieldID: " + fieldID + ", formula: " + formula + ", innerString: " + innerString + ", bookmarkString: " + bookmarkString);

            string origInnerString = innerString;

            if (innerString.Contains("[abr_"))
            {
                Log.GetLog().Debug("innerString " + innerString + " contains abr bookmarks");

                while (innerString.Contains("[abr_"))
                {
                    Log.GetLog().Debug("getting link field bookmark string");

                    string relationBookmarkString = GetBookmarkString(innerString, fieldID, "[abr_", "]", out illegalValues);
                    Log.GetLog().Debug("relationBookmarkString: " + relationBookmarkString);

                    long fieldRelationIDToReplace;
                    Dictionary<Item, List<string>> fieldValues = GetFieldValuesForABRBookmark(delegateID, fieldID, innerString, item, "[abr_", "]", illegalValues, out fieldRelationIDToReplace, itemsDic);
                    Log.GetLog().Debug("Getting field values for bookmark " + relationBookmarkString);
                    if (fieldValues != null && fieldValues.Count > 0)
                    {
                        foreach (var itemValue in fieldValues)
                        {
                            //check if this subitem is already in allItemValues dictionary
                            Item key = allItemValues.Keys.FirstOrDefault(i => i.DocID == itemValue.Key.DocID);
                            if (key == null)
                            {
                                allItemValues.Add(itemValue.Key, new List<string>());
                                key = itemValue.Key;
                            }
                            Log.GetLog().Debug("ABR bookmarks in " + origInnerString + " + replaced, new formula: " + itemValue.Value);
                            allItemValues[key].AddRange(itemValue.Value);
                        }
                    }
                    else
                    {
                        Log.GetLog().Debug("couldn't get field value for bookmark " + relationBookmarkString);
                    }

                    innerString = innerString.Replace(relationBookmarkString, "");
                    if (illegalValues.Count > 0)
                    {
                        innerString = innerString.Replace("{" + string.Join(",", illegalValues) + "}", "");
                    }
                }
            }
            else
            {
                Log.GetLog().Debug("field " + fieldID + " doesn't contain ABC bookmarks");
            }

            Log.GetLog().Debug("Exiting ReplaceABRBookmarks, formula: " + formula);
        } 

        /// <summary>
        /// Replaces each top-level [ab_N] bookmark, together with its "{...}" list when present, by
        /// the item's value for field N. Several values are joined with commas, zeros become "0",
        /// and a missing or excluded value becomes "0". Example: "[ab_5]{0}*2" gives "4.00*2" when
        /// field 5 holds 4, and "0*2" when it holds 0.
        /// </summary>
        private string ReplaceABBookmarks(long delegateID, long fieldID, Item item, string formula, Dictionary<long, Item> itemsDic, Dictionary<long, Field> calculatedFieldsDic, Dictionary<string, FieldsRelation> calculatedFieldRelationsDic, ref HashSet<long> calcFieldsSet)
        {
            Log.GetLog().Debug("Entering ReplaceABBookmarks, docID: " + item.DocID + ", fieldID: " + fieldID + ", formula: " + formula);
            if (formula.ToLower().Contains("[ab_"))
            {
                Log.GetLog().Debug("field " + fieldID + " contains AB bookmarks");
                while (formula.ToLower().Contains("[ab_"))
                {
                    Log.GetLog().Debug("Getting AB Bookmark string");
                    List<string> illegalValues;
                    string bookmarkString = GetBookmarkString(formula, fieldID, "[ab_", "]", out illegalValues);

                    Log.GetLog().Debug("bookmarkString: " + bookmarkString);
                    string newVal = "0";

                    long fieldIDToReplace;
                    Log.GetLog().Debug("Getting field values for bookmark " + bookmarkString);

                    Dictionary<Item, List<string>> fieldValues = GetFieldValuesForBookmark(delegateID, fieldID, bookmarkString, item, itemsDic, "[ab_", "]", illegalValues, false, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet, out fieldIDToReplace);
                    if (fieldValues != null && fieldValues.Count > 0)
                    {
                        newVal = String.Join(",", fieldValues.Values.ToList()[0]);

                        float newFloatVal;
                        if (float.TryParse(newVal, out newFloatVal))
                        {
                            // Normalises zero forms such as "0.00" to "0".
                            if (newFloatVal == 0)
                            {
                                newVal = "0";
                            }
                        }
                        Log.GetLog().Debug("field value is: " + newVal);
                    }
                    else
                    {
                        Log.GetLog().Debug("couldn't get field value for bookmark " + bookmarkString);
                        newVal = "0";
                    }

                    if (illegalValues.Count > 0)
                    {
                        // With an exclusion list, the replaced span is widened to the first "}"
                        // after the bookmark, so the list disappears with it.
                        int bookmarkStart = formula.IndexOf(bookmarkString);
                        bookmarkString = formula.Substring(bookmarkStart, formula.IndexOf("}", bookmarkStart) - bookmarkStart + 1);
                    }

                    Log.GetLog().Debug("replacing " + bookmarkString + " with " + newVal + " in formula: " + formula);
                    formula = formula.Replace(bookmarkString, newVal);
                    Log.GetLog().Debug("formula after replacement: " + formula);
                }
            }
            else
            {
                Log.GetLog().Debug("field " + fieldID + " doesn't contain AB bookmarks");
            }
            Log.GetLog().Debug("Exiting ReplaceABBookmarks, formula: " + formula);
            return formula;
        }

        /// <summary>
        /// Returns field N's values grouped by document: from the sub-items when isChild is set,
        /// otherwise from item itself. A non-numeric N returns an empty dictionary.
        /// </summary>
        private Dictionary<Item, List<string>> GetFieldValuesForBookmark(long delegateID, long fieldID, string bookmarkString, Item item,
                                                                        Dictionary<long, Item> itemsDic, 
                                                                        string prefix, string suffix, List<string> illegalValues,
                                                                        bool isChild, 
                                                                        Dictionary<long, Field> calculatedFieldsDic, 
                                                                        Dictionary<string, FieldsRelation> calculatedFieldRelationsDic, 
                                                                        ref HashSet<long> calcFieldsSet, 
                                                                        out long fieldIDToReplace, 
                                                                        bool GetWholeValue = false)
        {
            Log.GetLog().Debug("Entering GetFieldValuesForBookmark, docID: " + item.DocID + ", fieldID: " + fieldID + ", bookmarkString: " + bookmarkString + ", bookmarkString: " + prefix + ", bookmarkString: " + suffix);

            Dictionary<Item, List<string>> res = new Dictionary<Item, List<string>>();

            Log.GetLog().Debug("Getting fieldID from bookmarkString");
            // N is the text between the prefix and the first suffix; for "[abc_45]{0}" that is
            // "45".
            string fieldToReplace = bookmarkString.Substring(prefix.Length, bookmarkString.IndexOf(suffix) - prefix.Length);
            Log.GetLog().Debug("Getting field: " + fieldToReplace + " to replace " + bookmarkString);

            if (long.TryParse(fieldToReplace, out fieldIDToReplace))
            {
                Log.GetLog().Debug("fieldID " + fieldToReplace + " was parsed successfully");

                if (isChild)
                {
                    Log.GetLog().Debug("Getting values of " + fieldIDToReplace + " from sub items");
                    GetValuesFromSubItems(delegateID, fieldID, item, itemsDic, fieldIDToReplace, ref res, illegalValues, GetWholeValue);
                    Log.GetLog().Debug("values are: [" + String.Join(",", res) + "]");
                }
                else
                {
                    Log.GetLog().Debug("Getting values of " + fieldIDToReplace + " from item " + item.DocID);

                    // When N is itself a calculated field of item's template and is not yet in
                    // calcFieldsSet, it is added to the set first and then calculated into item,
                    // so a cycle between fields stops at the second visit. The null dictionaries
                    // passed for ABC bookmarks skip this step.
                    if (calculatedFieldRelationsDic != null && calculatedFieldRelationsDic.ContainsKey(item.Template.ID + "_" + fieldIDToReplace))
                    {
                        Log.GetLog().Debug("The field " + fieldIDToReplace + " is a calculated field, getting value");
                        if (calcFieldsSet != null && calcFieldsSet.Contains(fieldIDToReplace))
                        {
                            Log.GetLog().Debug("The field " + fieldIDToReplace + " was already calculated, getting value");
                        }
                        else
                        {
                            if (calcFieldsSet != null)
                            {
                                calcFieldsSet.Add(fieldIDToReplace);
                            }
                            bool isSubItemsCalculated;
                            // A fresh map of the item's values with PrincipalID 0 is built for the
                            // nested call; ToDictionary throws if two such values share a FieldID.
                            var fieldsValuesDic = item.FieldsValues.Where(f => f.PrincipalID == 0).ToDictionary(fv => fv.FieldID, fv => fv);
                            SetCalculateFieldValue(delegateID, fieldIDToReplace, ref item, ref fieldsValuesDic, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet, itemsDic, out isSubItemsCalculated);
                        }
                    }
                    // Read after any recalculation above, so a calculated dependency contributes
                    // its fresh value.
                    GetValueFromCurrentItem(item, fieldID, fieldIDToReplace, ref res, illegalValues, GetWholeValue);
                    Log.GetLog().Debug("values are: [" + String.Join(",", res) + "]");
                }
            }
            else
            {
                Log.GetLog().Debug("Cannot parse fieldID " + fieldToReplace);
            }

            Log.GetLog().Debug("Exiting GetFieldValuesForBookmark, values: [" + String.Join(",", res) + "]");
            return res;
        }

        /// <summary>
        /// Splits "[abr_L_F]" at the last underscore: L, before it, is the field holding the links,
        /// and F, after it, is the field read from each linked document. Both must parse as
        /// numbers, or the result is empty.
        /// </summary>
        public Dictionary<Item, List<string>> GetFieldValuesForABRBookmark(long delegateID, long fieldID, string bookmarkString, Item item, 
                                                                    string prefix, string suffix, 
                                                                    List<string> illegalValues, out long fieldRelationIDToReplace, 
                                                                    Dictionary<long, Item> itemsDic)
        {
            Log.GetLog().Debug("Entering GetFieldValuesForBookmark, docID: " + item.DocID + ", fieldID: " + fieldID + ", bookmarkString: " + bookmarkString + ", bookmarkString: " + prefix + ", bookmarkString: " + suffix);

            Dictionary<Item, List<string>> res = new Dictionary<Item, List<string>>();

            Log.GetLog().Debug("Getting fieldID from bookmarkString");
            string fieldToReplace = bookmarkString.Substring(prefix.Length, bookmarkString.LastIndexOf("_") - prefix.Length);
            string fieldRelationToReplace = bookmarkString.Substring(bookmarkString.LastIndexOf("_") + 1, bookmarkString.IndexOf(suffix) - bookmarkString.LastIndexOf("_") - 1);

            Log.GetLog().Debug("Getting field: " + fieldToReplace + ", field in related items: " + fieldRelationToReplace + ", to replace " + bookmarkString);

            long fieldIDToReplace;
            if (long.TryParse(fieldRelationToReplace, out fieldRelationIDToReplace) && long.TryParse(fieldToReplace, out fieldIDToReplace))
            {
                Log.GetLog().Debug("fieldID " + fieldToReplace + "and fieldRelationID " + fieldRelationToReplace + " were parsed successfully");

                GetValuesFromRelatedItems(delegateID, fieldID, item, fieldIDToReplace, fieldRelationIDToReplace, ref res, illegalValues, itemsDic);
                Log.GetLog().Debug("values are: [" + String.Join(",", res) + "]");

            }
            else
            {
                Log.GetLog().Debug("Cannot parse fieldID " + fieldToReplace + ", fieldRelationID " + fieldRelationToReplace);
            }

            Log.GetLog().Debug("Exiting GetFieldValuesForBookmark, values: [" + String.Join(",", res) + "]");
            return res;
        }

        /// <summary>
        /// Parses the link list of field fieldIDToReplace the same way ReturnABRCount does, loads
        /// the distinct linked documents through ItemCacheHelper, and reads field
        /// fieldRelationIDToReplace from each.
        /// </summary>
        private void GetValuesFromRelatedItems(long delegateID, long fieldID, Item item, long fieldIDToReplace, long fieldRelationIDToReplace, ref Dictionary<Item, List<string>> res, List<String> illegalValues, Dictionary<long, Item> itemsDic)
        {
            Log.GetLog().Debug("Entering GetValuesFromRelatedItems, fieldIDToReplace: " + fieldIDToReplace + ", fieldRelationIDToReplace: " + fieldRelationIDToReplace);
            FieldValue fieldValue = item.FieldsValues.Where(i => i.FieldID == fieldIDToReplace).FirstOrDefault();
            if (fieldValue != null && !string.IsNullOrEmpty(fieldValue.Value))
            {
                // Links are separated by "||", and the second "|"-separated part of each link is
                // the document ID; parts that do not parse are skipped.
                string[] relatedItems = fieldValue.Value.Split(new string[] { "||" }, StringSplitOptions.None);

                HashSet<long> relatedDocIDsSet = new HashSet<long>();
                List<long> relatedDocIDs = new List<long>();

                foreach (string ri in relatedItems)
                {
                    string[] docIDDetails = ri.Split(new char[] { '|' });
                    if (docIDDetails.Length > 1)
                    {
                        string docID = docIDDetails[1];
                        long docIDLong;
                        if (long.TryParse(docID, out docIDLong))
                        {
                            if (!relatedDocIDsSet.Contains(docIDLong))
                            {
                                relatedDocIDsSet.Add(docIDLong);
                                relatedDocIDs.Add(docIDLong);
                            }
                        }
                    }
                }

                if (relatedDocIDs.Count > 0)
                {
                    List<Item> relatedItemsList = ItemCacheHelper.GetItems(relatedDocIDs, ref itemsDic);

                    foreach (Item relatedItem in relatedItemsList)
                    {
                        Log.GetLog().DebugFormat("Getting value from related item {0}", relatedItem.DocID);
                        // Called without GetWholeValue, so linked values always pass through the
                        // numeric or date conversion and the exclusions.
                        GetValueFromCurrentItem(relatedItem, fieldID, fieldRelationIDToReplace, ref res, illegalValues);
                    }
                }
            }

            Log.GetLog().Debug("Exiting GetValuesFromRelatedItems, res: [" + String.Join(",", res) + "]");
        }

        /// <summary>
        /// Reads field fieldIDToReplace from every document listed in item.SubItems, loading them
        /// by DocID through ItemCacheHelper with the shared cache; without sub-items the load is
        /// called with an empty list.
        /// </summary>
        private void GetValuesFromSubItems(long delegateID, long fieldID, Item item, Dictionary<long, Item> itemsDic, long fieldIDToReplace, ref Dictionary<Item, List<string>> res, List<String> illegalValues, bool GetWholeValue = false)
        {
            Log.GetLog().Debug("Entering GetValuesFromSubItems, fieldIDToReplace: " + fieldIDToReplace);

            List<long> subItemsIDs = new List<long>();

            if (item.SubItems != null && item.SubItems.Count > 0)
            {
                foreach (var subItemLi in item.SubItems)
                {
                    subItemsIDs.Add(subItemLi.DocID);
                }
            }

            List<Item> subItems = ItemCacheHelper.GetItems(subItemsIDs, ref itemsDic);

            foreach (var subItem in subItems)
            {
                Log.GetLog().Debug("Getting value from sub item " + subItem.DocID);
                GetValueFromCurrentItem(subItem, fieldID, fieldIDToReplace, ref res, illegalValues, GetWholeValue);
            }

            Log.GetLog().Debug("Exiting GetValuesFromSubItems, res: [" + String.Join(",", res) + "]");
        }

        /// <summary>
        /// Applies an optional last_... filter to the per-document values, then flattens them into
        /// one list. "last_N" keeps N documents. "last_&lt;years|months|days&gt;_N" keeps documents
        /// created after now minus N units. A five-part filter keeps documents created strictly
        /// after the date in part 3 and before the one in part 4, then takes N as "last_N" does.
        /// Other part counts keep everything.
        /// </summary>
        private List<String> GetValuesToLastItems(string lastItemFormula, Dictionary<Item, List<string>> items)
        {
            List<KeyValuePair<Item, List<string>>> res = items.ToList();
            if (!string.IsNullOrEmpty(lastItemFormula))
            {
                Log.GetLog().Debug("formula Contains last Formula" + lastItemFormula);
                Log.GetLog().Debug("items ids befor calculte last formula: " + String.Join(",", items.Keys.Select(i => i.DocID)));

                int last = 0;
                List<string> splits = lastItemFormula.Split('_').ToList();
                switch (splits.Count)
                {
                    case 2:
                        // Convert.ToInt32 throws on a non-numeric count, ending the formula with
                        // "0".
                        last = Convert.ToInt32(splits[1]);
                        // Without negative DocIDs the highest IDs are kept; a negative DocID
                        // anywhere switches to ascending order. Example: IDs {-2, -1, 10} with
                        // last_2 keep -2 and -1.
                        if (items.Keys.FirstOrDefault(i => i.DocID < 0) == null)
                        {
                            res = items.OrderByDescending(s => s.Key.DocID).Take(last).ToList();
                        }
                        else
                        {
                            res = items.OrderBy(s => s.Key.DocID).Take(last).ToList();
                        }
                        break;
                    case 3:
                        string range = splits[1];
                        // numberOfTimes units are subtracted from the current time; an unknown
                        // unit leaves the cutoff at now.
                        int numberOfTimes = Convert.ToInt32(splits[2]);
                        DateTime fromData = DateTime.Now;

                        switch (range)
                        {
                            case "years":
                                fromData = fromData.AddYears(-1 * numberOfTimes);
                                break;
                            case "months":
                                fromData = fromData.AddMonths(-1 * numberOfTimes);
                                break;
                            case "days":
                                fromData = fromData.AddDays(-1 * numberOfTimes);
                                break;
                        }
                        // Documents without CreatedOn are treated as created at the moment of
                        // comparison.
                        res = items.Where(s => (s.Key.CreatedOn.HasValue ? s.Key.CreatedOn : DateTime.Now) > fromData).ToList();
                        break;
                    case 5:
                        string toDataString = splits[2].Replace("\\", "-");
                        // Backslashes become hyphens and DateTime.Parse reads the result in the
                        // current culture; an unparsable date throws.
                        DateTime toData = DateTime.Parse(toDataString);

                        string fromDataString = splits[3].Replace("\\", "-");
                        fromData = DateTime.Parse(fromDataString);
                        last = Convert.ToInt32(splits[4]);
                        if (items.Keys.FirstOrDefault(i => i.DocID < 0) == null)
                        {
                            res = items.Where(s => (s.Key.CreatedOn.HasValue ? s.Key.CreatedOn : DateTime.Now) > toData && (s.Key.CreatedOn.HasValue ? s.Key.CreatedOn : DateTime.Now) < fromData).OrderByDescending(s => s.Key.DocID).Take(last).ToList();
                        }
                        else
                        {
                            res = items.Where(s => (s.Key.CreatedOn.HasValue ? s.Key.CreatedOn : DateTime.Now) > toData && (s.Key.CreatedOn.HasValue ? s.Key.CreatedOn : DateTime.Now) < fromData).OrderBy(s => s.Key.DocID).Take(last).ToList();
                        }
                        break;
                }
                Log.GetLog().Debug("items ids after calculte last formula: " + String.Join(",", res.Select(i => i.Key.DocID)));
            }
            return res.SelectMany(i => i.Value).ToList();
        }

        /// <summary>
        /// Adds item's value for field fieldIDToReplace to res, under the existing key with the
        /// same DocID or under a new one. With GetWholeValue, display text is added as is and
        /// exclusions are ignored. Without it, the value goes through GetValueFromCalculatedField.
        /// An item lacking the field adds nothing.
        /// </summary>
        private void GetValueFromCurrentItem(Item item, long fieldID, long fieldIDToReplace, ref Dictionary<Item, List<string>> res, List<String> illegalValues, bool GetWholeValue = false)
        {
            Log.GetLog().Debug("Entering GetValueFromCurrentItem, fieldIDToReplace: " + fieldIDToReplace);

            FieldValue fieldToReplace = item.FieldsValues == null ? null : item.FieldsValues.Find(f => f.FieldID == fieldIDToReplace);
            if (fieldToReplace != null)
            {
                if (GetWholeValue)
                {
                    // The hyperlink rule depends on the field being calculated (fieldID): when it
                    // is a hyperlink with Extra "1", the read value's Key is used instead of its
                    // Value.
                    Field parentField = TemplatesFields.FieldsDic.ContainsKey(fieldID) ? TemplatesFields.FieldsDic[fieldID] : null;
                    string calcValue = fieldToReplace.Value;

                    if (parentField.DataType == (int)DataTypesEnum.HyperLink && parentField.Extra == "1")
                    {
                        calcValue = fieldToReplace.Key;
                    }

                    Field field = TemplatesFields.FieldsDic.ContainsKey(fieldToReplace.FieldID) ? TemplatesFields.FieldsDic[fieldToReplace.FieldID] : null;
                    int valueKey;
                    // A multiple-choice key is resolved to its lookup's display text; a key that
                    // is not an int, or names no lookup, keeps the stored Value.
                    if (field != null && field.DataType == (int)DataTypesEnum.MultipleChoice && Int32.TryParse(fieldToReplace.Key, out valueKey))
                    {
                        if (TemplatesFields.FieldsDic.ContainsKey(fieldToReplace.FieldID))
                        {
                            LookupValue lv =  TemplatesFields.FieldsDic[fieldToReplace.FieldID].LookupValues.Where(lv1 => lv1.ID == valueKey).FirstOrDefault();
                            if (lv != null)
                            {
                                calcValue = lv.Value;
                            }
                        }
                    }

                    if (field != null && field.DataType == (int)DataTypesEnum.ComboBox && !string.IsNullOrEmpty(fieldToReplace.Key) && TemplatesFields.FieldsDic.ContainsKey(fieldToReplace.FieldID))
                    {
                        string[] keys = fieldToReplace.Key.Split(',');
                        String separator = "";
                        calcValue = "";
                        foreach (string key in keys)
                        {
                            // The combo-box keys become comma-joined lookup texts; int.Parse
                            // throws on a non-numeric key in the list.
                            var lv = TemplatesFields.FieldsDic[fieldToReplace.FieldID].LookupValues.Where(lv1 => lv1.ID == int.Parse(key)).FirstOrDefault();
                            if (lv != null)
                            {
                                calcValue = calcValue + separator + lv.Value;
                                separator = ",";
                            }
                        }

                    }

                    Item itemKey = res.Keys.FirstOrDefault(i => i.DocID == item.DocID);
                    if (itemKey == null)
                    {
                        itemKey = item;
                        res.Add(itemKey, new List<string>());
                    }
                    res[itemKey].Add(calcValue);
                }
                else
                {
                    Log.GetLog().Debug("field " + fieldIDToReplace + " found in item " + item.DocID + " fields values");

                    GetValueFromCalculatedField(fieldID, fieldToReplace, ref res, item.DocID, illegalValues, item);
                }
            }
            else
            {
                Log.GetLog().Debug("field " + fieldIDToReplace + " was not found in item " + item.DocID + " fields values");
            }
        }

        /// <summary>
        /// Converts one stored value to the form aggregates use. Date, single-line text, number and
        /// hyperlink fields give their Value. A multiple choice gives the Key of its selected
        /// lookup, or "0" when none is selected or found. A combo box adds the Key of each selected
        /// lookup separately. Any other type gives "0". AddCalculatedValueToRes then filters and
        /// formats the result.
        /// </summary>
        private void GetValueFromCalculatedField(long fieldID, FieldValue fieldToReplace, ref Dictionary<Item, List<string>> res, long docID, List<String> illegalValues, Item item)
        {
            Log.GetLog().Debug("Entering GetValueFromCalculatedField, fieldID: " + fieldID + ", fieldIDToReplace: " + fieldToReplace.FieldID);
            Log.GetLog().Debug("Getting field " + fieldID);

            Field field = TemplatesFields.FieldsDic.ContainsKey(fieldID) ? TemplatesFields.FieldsDic[fieldID] : null;
            Log.GetLog().Debug("Getting fieldToReplace " + fieldToReplace.FieldID);

            Field fieldToReplaceField = TemplatesFields.FieldsDic.ContainsKey(fieldToReplace.FieldID) ? TemplatesFields.FieldsDic[fieldToReplace.FieldID] : null;

            Log.GetLog().Debug("Field " + fieldID + " DataType is: " + field.DataType);
            Log.GetLog().Debug("fieldToReplace " + fieldToReplaceField.FieldID + " DataType is: " + fieldToReplaceField.DataType);

            string calculateValue = "0";
            bool addValue = true;

            switch (fieldToReplaceField.DataType)
            {
                case (int)DataTypesEnum.DateOnly:
                case (int)DataTypesEnum.SingleLineText:
                case (int)DataTypesEnum.Number:
                case (int)DataTypesEnum.HyperLink:
                    calculateValue = fieldToReplace.Value;
                    break;

                case (int)DataTypesEnum.MultipleChoice:
                    string key = fieldToReplace.Key;
                    if (!string.IsNullOrEmpty(key))
                    {
                        long lookupID;
                        if (long.TryParse(key, out lookupID))
                        {
                            Log.GetLog().Debug("Getting Lookup field " + fieldToReplace.FieldID);
                            Field lookUpField = TemplatesFields.FieldsDic.ContainsKey(fieldToReplace.FieldID) ? TemplatesFields.FieldsDic[fieldToReplace.FieldID] : null;
                            if (lookUpField != null)
                            {
                                Log.GetLog().Debug("Getting lookup value " + lookupID);
                                LookupValue lv = lookUpField.LookupValues.Find(lv1 => lv1.ID == lookupID);
                                if (lv != null)
                                {
                                    calculateValue = lv.Key;
                                }
                            }
                        }
                    }
                    break;
                case (int)DataTypesEnum.ComboBox:
                    string keys = fieldToReplace.Key;
                    if (!string.IsNullOrEmpty(keys))
                    {
                        // Combo-box values are added one per selected lookup inside the loop, so
                        // the single add at the end is turned off, even when no lookup matches.
                        addValue = false;
                        string[] tKeys = keys.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                        Field lookUpFieldComboBox = TemplatesFields.FieldsDic.ContainsKey(fieldToReplace.FieldID) ? TemplatesFields.FieldsDic[fieldToReplace.FieldID] : null;
                        foreach (string tkey in tKeys)
                        {
                            long lookupID;
                            if (long.TryParse(tkey, out lookupID))
                            {
                                if (lookUpFieldComboBox != null)
                                {
                                    Log.GetLog().Debug("Getting lookup value " + lookupID);
                                    LookupValue lv = lookUpFieldComboBox.LookupValues.Find(lv1 => lv1.ID == lookupID);
                                    if (lv != null && !String.IsNullOrEmpty(lv.Key))
                                    {
                                        AddCalculatedValueToRes(fieldToReplaceField.DataType, lv.Key, illegalValues, ref res, item);
                                    }
                                }
                            }
                        }
                    }
                    break;
            }

            Log.GetLog().Debug("field " + fieldToReplace.FieldID + " item " + docID + " has values: " + calculateValue);

            if (addValue)
            {
                AddCalculatedValueToRes(fieldToReplaceField.DataType, calculateValue, illegalValues, ref res, item);
            }
        }

        /// <summary>
        /// Drops a value listed in illegalValues. Date fields keep a value only when it parses as
        /// Config.JSONDate; other types keep it only when it parses as a float, stored with two
        /// decimals. The float check also tests the number's printed form, so with "{0}" both "0"
        /// and "0.0" are dropped. Kept values go under the key with item's DocID.
        /// </summary>
        private void AddCalculatedValueToRes(int dataType, string value, List<String> illegalValues, ref Dictionary<Item, List<string>> res, Item item)
        {
            if (!illegalValues.Contains(value))
            {
                float f;
                if (dataType == (int)DataTypesEnum.DateOnly)
                {
                    DateTime dt;
                    if (DateTime.TryParseExact(value, Config.JSONDate, null, DateTimeStyles.None, out dt))
                    {
                        Log.GetLog().Debug("value: " + value + " was parsed successfully (Date)");
                        Item key = res.Keys.FirstOrDefault(i => i.DocID == item.DocID);
                        if (key == null)
                        {
                            key = item;
                            res.Add(key, new List<string>());
                        }
                        res[key].Add(value);
                    }
                    else
                    {
                        Log.GetLog().Debug("Cannot parse value: " + value + "  (Date)");
                    }
                }
                else
                {
                    if (float.TryParse(value, out f))
                    {
                        if (!illegalValues.Contains(f.ToString()))
                        {
                            Item key = res.Keys.FirstOrDefault(i => i.DocID == item.DocID);
                            if (key == null)
                            {
                                key = item;
                                res.Add(key, new List<string>());
                            }
                            Log.GetLog().Debug("value: " + value + " was parsed successfully");
                            res[key].Add(f.ToString("0.00"));
                        }
                        else
                        {
                            Log.GetLog().Debug("Cannot parse value: " + value);
                        }
                    }
                    else
                    {
                        Log.GetLog().Debug("Cannot parse value: " + value);
                    }
                }
            }
            else
            {
                Log.GetLog().Debug("value: " + value + " is in the formula's illegal values");
            }
        }

        /// <summary>
        /// Returns the text from the first prefix match up to and including the first suffix after
        /// it, plus the exclusion list that may follow right after. Example: "[ab_5]{0}*2" with
        /// "[ab_" and "]" gives "[ab_5]" and ["0"]. The prefix is searched in a lowercased copy, so
        /// it must be given in lowercase.
        /// </summary>
        private string GetBookmarkString(string formula, long fieldID, string prefix, string suffix, out List<string> illegalValues)
        {
            Log.GetLog().Debug("Entering GetBookmarkString, fieldID: " + fieldID + ", prefix : " + prefix + ", suffix : " + suffix + ", formula : " + formula);

            int start = formula.ToLower().IndexOf(prefix);

            string subString = formula.Substring(start);
            int lastIndex = subString.ToLower().IndexOf(suffix) + 1;
            string bookmarkString = subString.Substring(0, lastIndex);

            Log.GetLog().Debug("Replacing bookmark " + bookmarkString + " in formula: " + formula + " for field " + fieldID);
            illegalValues = GetIllegalValues(subString, bookmarkString, lastIndex);
            
            Log.GetLog().Debug("Exiting GetBookmarkString, bookmarkString: " + bookmarkString);
            return bookmarkString;
        }

        /// <summary>
        /// Reads a "{a,b}" list only when "{" sits right after the bookmark. The list ends at the
        /// first "}" of subString; entries are trimmed and empty ones dropped. Example: subString
        /// "[ab_5]{ 0, 5}*2" with lastIndex 6 gives ["0","5"].
        /// </summary>
        private List<string> GetIllegalValues(string subString, string bookmarkString, int lastIndex)
        {
            Log.GetLog().Debug("Entering GetIllegalValues, subString: " + subString + ", bookmarkString : " + bookmarkString);

            List<string> illegalValues = new List<string>();

            if (subString.Length > lastIndex)
            {
                if (subString[lastIndex] == '{')
                {
                    Log.GetLog().Debug(bookmarkString + " has illegal values");

                    string illegalValuesString = subString.Substring(lastIndex + 1, subString.IndexOf("}") - lastIndex - 1);
                    Log.GetLog().Debug("illegal values for " + bookmarkString + ": " + illegalValuesString);
                    illegalValues = illegalValuesString.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    for (int i = 0; i < illegalValues.Count; i++)
                    {
                        illegalValues[i] = illegalValues[i].Trim();
                    }
                }
                else
                {
                    Log.GetLog().Debug("subString: " + subString + " doesn't contain illegal values format");
                }
            }
            else
            {
                Log.GetLog().Debug("subString: " + subString + " doesn't contain illegal values format");
            }

            Log.GetLog().Debug("Exiting GetIllegalValues, illegalValues: [" + string.Join(",", illegalValues) + "]");
            return illegalValues;
        }
    }
}
