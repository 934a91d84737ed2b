/*
 * Copies project standards from a loaded Revit link into the host document. It has three
 * independent operations: project information parameter values, project parameter bindings and
 * viewport types. Each public method gets the link's document, opens one host transaction and
 * tallies outcomes and messages in a TransferResult. If any exception escapes, the whole
 * transaction rolls back. Parameter values are matched by FindMatchingParameter and copied by
 * TryCopyParameterValue, which the project-info and viewport-type paths share. Bindings are
 * rebuilt with categories remapped by MapCategorySet, and missing viewport types are copied in
 * with ElementTransformUtils.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Utilities;

namespace Talvinia.ProjectSetupTools.Services
{
    /// <summary>
    /// Every member is static and keeps no fields, so nothing carries over between calls or between
    /// the three transfers.
    /// </summary>
    public class ProjectStandardsTransferService
    {
        /// <summary>
        /// Copies each valued parameter of the link's Project Information element onto the matching
        /// host parameter. A null host, null link or unloaded link (no link document) returns an
        /// empty result with no message and opens no transaction. Each non-null source parameter
        /// adds exactly one to Updated, Skipped or Failed, and every Skipped or Failed also adds a
        /// message.
        /// </summary>
        public static TransferResult TransferProjectInfo(Document hostDoc, RevitLinkInstance sourceLink)
        {
            TransferResult result = new TransferResult();
            if (hostDoc == null || sourceLink == null) return result;
            
            Document sourceDoc = sourceLink.GetLinkDocument();
            if (sourceDoc == null) return result;

            ProjectInfo sourceInfo = sourceDoc.ProjectInformation;
            ProjectInfo destInfo = hostDoc.ProjectInformation;

            if (sourceInfo == null || destInfo == null)
            {
                result.Failed++;
                result.Messages.Add("Project Information is null in source or host document.");
                return result;
            }

            // All copies commit together. An exception on any parameter rolls back the values
            // already set, but counters raised before it stay in the result, and one more Failed
            // is added.
            using (Transaction tx = new Transaction(hostDoc, "Transfer Project Info from Link"))
            {
                tx.Start();
                try
                {
                    foreach (Parameter sourceParam in sourceInfo.Parameters)
                    {
                        if (sourceParam == null) continue;

                        // An empty source is skipped before any lookup, so a blank value in the
                        // link never clears a filled host value.
                        if (!sourceParam.HasValue)
                        {
                            result.Skipped++;
                            result.Messages.Add(string.Format("Skipped '{0}': source value empty or invalid", sourceParam.Definition.Name));
                            continue;
                        }

                        Parameter destParam = FindMatchingParameter(destInfo, sourceParam);
                        if (destParam != null)
                        {
                            if (destParam.IsReadOnly)
                            {
                                result.Skipped++;
                                result.Messages.Add(string.Format("Skipped '{0}': read-only", sourceParam.Definition.Name));
                                continue;
                            }

                            // TryCopyParameterValue returns false for every non-invalid ElementId
                            // value and for unsupported storage, so these show up here as failures
                            // rather than skips.
                            if (TryCopyParameterValue(sourceParam, destParam))
                            {
                                result.Updated++;
                            }
                            else
                            {
                                result.Failed++;
                                result.Messages.Add(string.Format("Failed to copy '{0}': unsupported ElementId value or invalid format", sourceParam.Definition.Name));
                            }
                        }
                        else
                        {
                            result.Skipped++;
                            result.Messages.Add(string.Format("Skipped '{0}': not found in host", sourceParam.Definition.Name));
                        }
                    }
                    tx.Commit();
                }
                catch (System.Exception ex)
                {
                    tx.RollBack();
                    result.Failed++;
                    result.Messages.Add("Exception: " + ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Rebinds project parameters from the link into the host. Shared definitions, found by
        /// GUID in the shared parameter file, can be inserted or rebound; other internal
        /// definitions are only rebound when the host already has one with the same name.
        /// </summary>
        public static TransferResult TransferProjectParameters(Document hostDoc, RevitLinkInstance sourceLink)
        {
            TransferResult result = new TransferResult();
            if (hostDoc == null || sourceLink == null) return result;
            
            Document sourceDoc = sourceLink.GetLinkDocument();
            if (sourceDoc == null) return result;

            using (Transaction tx = new Transaction(hostDoc, "Transfer Project Parameters from Link"))
            {
                tx.Start();
                try
                {
                    // Walks the link's definition-to-binding map. Entries whose binding is not an
                    // ElementBinding fail the cast and are passed over at the next check without
                    // being counted.
                    DefinitionBindingMapIterator iter = sourceDoc.ParameterBindings.ForwardIterator();
                    iter.Reset();
                    while (iter.MoveNext())
                    {
                        Definition definition = iter.Key;
                        ElementBinding binding = iter.Current as ElementBinding;

                        if (definition == null || binding == null) continue;

                        // The map keys a shared parameter by the link's internal definition; its
                        // definition in the shared parameter file is what the host can bind.
                        if (definition is InternalDefinition linkDef && sourceDoc.GetElement(linkDef.Id) is SharedParameterElement shared)
                            definition = FindSharedDefinition(hostDoc, shared.GuidValue) ?? definition;

                        // After the swap above, an internal definition here is either non-shared
                        // or shared but absent from the host's current shared parameter file, so
                        // it can only be rebound, never inserted.
                        if (definition is InternalDefinition)
                        {
                            BindingMap hostBindings = hostDoc.ParameterBindings;
                            // The link's definition object is never one of the host's, so the
                            // host definition is looked up by name among the host's bindings.
                            if (!hostBindings.IsEmpty)
                            {
                                // The first host binding whose definition name matches exactly
                                // (case-sensitive ==) is taken.
                                Definition hostDef = null;
                                DefinitionBindingMapIterator bindingIter = hostBindings.ForwardIterator();
                                while (bindingIter.MoveNext())
                                {
                                    if (bindingIter.Key.Name == definition.Name)
                                    {
                                        hostDef = bindingIter.Key;
                                        break;
                                    }
                                }
                                if (hostDef != null)
                                {
                                    // The new binding holds only the link's categories that could
                                    // be mapped to host categories, so ReInsert gives the host
                                    // parameter that set, not a union with its current categories.
                                    CategorySet mappedCats = MapCategorySet(hostDoc, binding.Categories);
                                    ElementBinding newBinding = null;
                                    if (binding is InstanceBinding) newBinding = hostDoc.Application.Create.NewInstanceBinding(mappedCats);
                                    else if (binding is TypeBinding) newBinding = hostDoc.Application.Create.NewTypeBinding(mappedCats);

                                    // A binding that is neither instance nor type leaves
                                    // newBinding null, and the entry is not counted at all.
                                    if (newBinding != null)
                                    {
                                        if (hostBindings.ReInsert(hostDef, newBinding)) result.Updated++;
                                        else
                                        {
                                            result.Failed++;
                                            result.Messages.Add("Failed to reinsert binding for " + definition.Name);
                                        }
                                    }
                                }
                                else
                                {
                                    // Reached when the host has bindings but none with this name.
                                    // The empty-map branch below reports the same message.
                                    result.Skipped++;
                                    result.Messages.Add("Skipped: non-shared/internal project parameter '" + definition.Name + "' cannot be recreated safely through API.");
                                }
                            }
                            else
                            {
                                result.Skipped++;
                                result.Messages.Add("Skipped: non-shared/internal project parameter '" + definition.Name + "' cannot be recreated safely through API.");
                            }
                        }
                        else if (definition is ExternalDefinition externalDef)
                        {
                            // A shared definition from the shared parameter file can be inserted
                            // or rebound by the host, so this path can both create and update.
                            BindingMap hostBindings = hostDoc.ParameterBindings;
                            CategorySet mappedCats = MapCategorySet(hostDoc, binding.Categories);
                            ElementBinding newBinding = null;
                            if (binding is InstanceBinding) newBinding = hostDoc.Application.Create.NewInstanceBinding(mappedCats);
                            else if (binding is TypeBinding) newBinding = hostDoc.Application.Create.NewTypeBinding(mappedCats);

                            if (newBinding != null)
                            {
                                // The group comes from the shared parameter file's definition, so
                                // the host parameter is placed in that group, not in the one the
                                // link uses.
                                ForgeTypeId groupTypeId = externalDef.GetGroupTypeId();
                                // Contains decides the outcome: an existing binding is replaced
                                // and counted as Updated, and a new one is inserted and counted as
                                // Created.
                                if (hostBindings.Contains(externalDef))
                                {
                                    if (hostBindings.ReInsert(externalDef, newBinding, groupTypeId)) result.Updated++;
                                    else
                                    {
                                        result.Failed++;
                                        result.Messages.Add("Failed to reinsert binding for shared parameter " + externalDef.Name);
                                    }
                                }
                                else
                                {
                                    if (hostBindings.Insert(externalDef, newBinding, groupTypeId)) result.Created++;
                                    else
                                    {
                                        result.Failed++;
                                        result.Messages.Add("Failed to insert binding for shared parameter " + externalDef.Name);
                                    }
                                }
                            }
                        }
                    }
                    tx.Commit();
                }
                catch (System.Exception ex)
                {
                    tx.RollBack();
                    result.Failed++;
                    result.Messages.Add("Exception: " + ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the shared parameter file currently set on the host's application and scans every
        /// group for a definition with this GUID. It returns null when no file is set or the GUID
        /// is not in it. The caller then keeps the link's internal definition, so the result
        /// depends on that application setting at run time.
        /// </summary>
        private static ExternalDefinition FindSharedDefinition(Document doc, System.Guid guid)
        {
            DefinitionFile file = doc.Application.OpenSharedParameterFile();
            if (file == null) return null;
            foreach (DefinitionGroup group in file.Groups)
                foreach (Definition def in group.Definitions)
                    if (def is ExternalDefinition external && external.GUID == guid) return external;
            return null;
        }

        /// <summary>
        /// Matches the link's viewport types to host types by name. Host types that match get their
        /// parameter values overwritten, and unmatched link types are copied into the host.
        /// SourceCount and DestinationCount are taken before any change. An empty source list
        /// returns with a message and no transaction, and the null and unloaded cases return an
        /// empty result.
        /// </summary>
        public static TransferResult TransferViewportTypes(Document hostDoc, RevitLinkInstance sourceLink)
        {
            TransferResult result = new TransferResult();
            if (hostDoc == null || sourceLink == null) return result;
            
            Document sourceDoc = sourceLink.GetLinkDocument();
            if (sourceDoc == null) return result;

            IList<ElementType> sourceTypes = GetViewportTypes(sourceDoc);
            IList<ElementType> destTypes = GetViewportTypes(hostDoc);
            result.SourceCount = sourceTypes.Count;
            result.DestinationCount = destTypes.Count;

            if (sourceTypes.Count == 0)
            {
                result.Messages.Add("No viewport types were found in the selected linked model. Check whether the selected link is loaded and valid.");
                return result;
            }

            using (Transaction tx = new Transaction(hostDoc, "Transfer Viewport Types from Link"))
            {
                tx.Start();
                try
                {
                    foreach (ElementType sourceType in sourceTypes)
                    {
                        string typeName = GetElementTypeName(sourceType);
                        // destTypes is gathered before the transaction, so a type copied in
                        // earlier in this loop is not searched here.
                        ElementType destType = destTypes.FirstOrDefault(x => GetElementTypeName(x) == typeName);

                        if (destType != null)
                        {
                            // Update existing type from link
                            bool copiedAny = false;
                            // Parameters that are missing, read-only or fail to copy are passed
                            // over silently. Only the per-type result is counted: Updated if at
                            // least one value copied, otherwise Skipped.
                            foreach (Parameter sourceParam in sourceType.Parameters)
                            {
                                if (sourceParam == null || !sourceParam.HasValue) continue;
                                
                                Parameter destParam = FindMatchingParameter(destType, sourceParam);
                                if (destParam != null && !destParam.IsReadOnly)
                                {
                                    if (TryCopyParameterValue(sourceParam, destParam))
                                    {
                                        copiedAny = true;
                                    }
                                }
                            }
                            if (copiedAny) result.Updated++;
                            else result.Skipped++;
                        }
                        else
                        {
                            // Copy type from link
                            CopyPasteOptions options = new CopyPasteOptions();
                            // Types pulled in with the copied viewport type whose names already
                            // exist in the host are resolved to the host's own types rather than
                            // added as duplicates.
                            options.SetDuplicateTypeNamesHandler(new UseDestinationDuplicateTypeNamesHandler());
                            
                            // A null transform is passed because a type has no placement to move
                            // between documents.
                            ICollection<ElementId> copiedIds = ElementTransformUtils.CopyElements(
                                sourceDoc,
                                new List<ElementId> { sourceType.Id },
                                hostDoc,
                                null,
                                options);

                            // An empty or null id collection means nothing came across, which is
                            // recorded as a failure for this type name.
                            if (copiedIds != null && copiedIds.Count > 0)
                            {
                                result.Created++;
                            }
                            else
                            {
                                result.Failed++;
                                result.Messages.Add("Failed to copy viewport type: " + typeName);
                            }
                        }
                    }
                    tx.Commit();
                }
                catch (System.Exception ex)
                {
                    tx.RollBack();
                    result.Failed++;
                    result.Messages.Add("Exception: " + ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the host counterpart of a source parameter in three ways, in this order. A shared
        /// parameter is matched by its GUID. A negative id is a built-in parameter, whose enum
        /// value equals that id, so casting it looks up the same built-in on the host element. Any
        /// other parameter is matched by definition name through LookupParameter. Each lookup
        /// yields null when the host element has no such parameter.
        /// </summary>
        private static Parameter FindMatchingParameter(Element destElement, Parameter sourceParam)
        {
            if (sourceParam.IsShared)
            {
                return destElement.get_Parameter(sourceParam.GUID);
            }
            else if (Compatibility.GetIdValue(sourceParam.Id) < 0)
            {
                BuiltInParameter bip = (BuiltInParameter)Compatibility.GetIdValue(sourceParam.Id);
                return destElement.get_Parameter(bip);
            }
            else
            {
                return destElement.LookupParameter(sourceParam.Definition.Name);
            }
        }

        /// <summary>
        /// Reads the source value with the accessor that fits its storage type and writes it with
        /// the matching Set overload. Doubles are copied in Revit's internal units with no
        /// conversion, and integers cover yes/no values as well. Any exception from Set, such as a
        /// storage mismatch on the host parameter, is turned into false, so callers only ever see a
        /// bool.
        /// </summary>
        private static bool TryCopyParameterValue(Parameter sourceParam, Parameter destParam)
        {
            try
            {
                switch (sourceParam.StorageType)
                {
                    case StorageType.String:
                        return destParam.Set(sourceParam.AsString());
                    case StorageType.Integer:
                        return destParam.Set(sourceParam.AsInteger());
                    case StorageType.Double:
                        return destParam.Set(sourceParam.AsDouble());
                    case StorageType.ElementId:
                        // Only invalid placeholders are copied. Avoid remapping linked element IDs into the host model.
                        ElementId eid = sourceParam.AsElementId();
                        // Only the invalid id gets through, which clears the host reference. Any
                        // real id belongs to the link document and returns false.
                        if (eid == ElementId.InvalidElementId)
                        {
                            return destParam.Set(eid);
                        }
                        return false;
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The single place that defines the name used to pair link and host viewport types.
        /// </summary>
        private static string GetElementTypeName(ElementType type)
        {
             return type.Name;
        }

        /// <summary>
        /// Collects viewport types as a set of ids: first the default viewport type and its similar
        /// types, then every element type in the Viewports category. The HashSet removes overlap
        /// between the two sources. Any exception in the default-type step is swallowed, so the
        /// category collector still runs.
        /// </summary>
        private static IList<ElementType> GetViewportTypes(Document doc)
        {
            HashSet<ElementId> typeIds = new HashSet<ElementId>();

            // Revit의 SetupViewports 명령이 사용하는 Viewport defaults/type 묶음을 최대한 따른다.
            // default Viewport type은 보통 FilteredElementCollector(doc).OfClass(ElementType)에서 빠질 수 있으므로
            // defaults와 similar types를 먼저 수집한다.
            try
            {
                ElementId defaultId = doc.GetDefaultElementTypeId(ElementTypeGroup.ViewportType);
                if (defaultId != ElementId.InvalidElementId)
                {
                    ElementType defaultType = doc.GetElement(defaultId) as ElementType;
                    if (defaultType != null)
                    {
                        foreach (ElementId id in defaultType.GetSimilarTypes())
                        {
                            typeIds.Add(id);
                        }
                        typeIds.Add(defaultId);
                    }
                }
            }
            catch
            {
                // Fall through to the category based collector.
            }

            foreach (ElementType t in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Viewports).WhereElementIsElementType().Cast<ElementType>())
            {
                typeIds.Add(t.Id);
            }

            // Ids are resolved back to elements. Anything that is not an ElementType is dropped,
            // and the order follows the HashSet, not any sort.
            List<ElementType> result = new List<ElementType>();
            foreach (ElementId id in typeIds)
            {
                ElementType t = doc.GetElement(id) as ElementType;
                if (t != null) result.Add(t);
            }
            return result;
        }

        /// <summary>
        /// Builds a host CategorySet that matches the link's categories. Built-in categories
        /// (negative ids) are matched by enum value. Any other category is tried first by id and
        /// then by name. A category that cannot be matched is left out silently, so the result may
        /// be smaller than the source or even empty.
        /// </summary>
        private static CategorySet MapCategorySet(Document hostDoc, CategorySet sourceCategories)
        {
            CategorySet mapped = hostDoc.Application.Create.NewCategorySet();
            foreach (Category sourceCat in sourceCategories)
            {
                if (sourceCat == null) continue;
                
                Category hostCat = null;
                if (Compatibility.GetIdValue(sourceCat.Id) < 0)
                {
                    BuiltInCategory builtInCat = (BuiltInCategory)Compatibility.GetIdValue(sourceCat.Id);
                    hostCat = Category.GetCategory(hostDoc, builtInCat);
                }
                else
                {
                    try
                    {
                        // A non-built-in id comes from the link document and may not exist in the
                        // host. A throw here is swallowed, and the name search below takes over.
                        hostCat = Category.GetCategory(hostDoc, sourceCat.Id);
                    }
                    catch { }
                    if (hostCat == null)
                    {
                        // Only the host's top-level categories are searched. Subcategories are not
                        // visited, and the first exact name match wins.
                        foreach (Category c in hostDoc.Settings.Categories)
                        {
                            if (c.Name == sourceCat.Name)
                            {
                                hostCat = c;
                                break;
                            }
                        }
                    }
                }

                if (hostCat != null)
                {
                    mapped.Insert(hostCat);
                }
            }
            return mapped;
        }
    }

    /// <summary>
    /// Used for the cross-document viewport type copy. It always keeps the destination's type when
    /// a copied type's name already exists in the host.
    /// </summary>
    internal class UseDestinationDuplicateTypeNamesHandler : IDuplicateTypeNamesHandler
    {
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
        {
            return DuplicateTypeAction.UseDestinationTypes;
        }
    }
}
