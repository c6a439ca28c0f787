/*
 * Gathers Revit API helpers that build families, groups and parameters from imported property
 * data. They look up families, groups, reference planes, views and materials by name; create
 * groups, subcategories with materials, reference planes, family instances and a cube DirectShape;
 * and copy property dictionaries onto family parameters or project parameters. Instance methods
 * get the Revit application and document from the ImportParameters context passed to the
 * constructor, and importPropertiesAsSharedParameters works through the ParameterUtils built from
 * that same context, while static methods use only their arguments. Most methods that change a
 * document start their own Transaction on it, so callers must not have one open on that document;
 * createReferencePlane and transformInstance are different and run inside the transaction that
 * placeFamilyInstanceInFamily opens. getParameterType and GetRevitUtilsParameterType convert
 * between RevitUtilsParameterType and Revit spec ids in both directions.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Autodesk.Revit.DB.SpecTypeId;

namespace Schaltschrank
{
    /// <summary>
    /// Holds the import context, the document taken from it and a ParameterUtils built from it;
    /// methods that take a Document argument work on that argument instead of m_doc.
    /// </summary>
    public class RevitUtils
    {
        /// <summary>
        /// Supplies the Revit application used by createNewFamilyDocumentFromTemplate and
        /// GetPlanarFaceByNormal, and the document copied into m_doc.
        /// </summary>
        ImportParameters m_context;
        /// <summary>
        /// Created once in the constructor from the same context;
        /// importPropertiesAsSharedParameters uses it to find, create and set parameters on a group
        /// type.
        /// </summary>
        ParameterUtils m_paramUtils;
        /// <summary>
        /// Read once at construction; only importPropertiesAsSharedParameters opens its transaction
        /// on it, so the group type passed there has to belong to this document.
        /// </summary>
        Document m_doc;
        /// <summary>
        /// two angles, depending on the configuration of the model, can be at a distance of more than 100(!)
        /// without angle epsilon from each other.
        /// so we introduce another epsilon to ensure the desired numerical stability
        /// </summary>
        public static double AngleEpsilon => 1E-9;
        /// <summary>
        /// Length tolerance: transformInstance skips translations shorter than this, and
        /// decomposeTransformation treats the first rotation angle as zero when the two Z
        /// components it reads are both below it.
        /// </summary>
        public static double DistanceEpsilon => 1E-6;

        //////////////////////////////////////////////////////////////////////////////////////
        public static readonly string ORDER_NUMBER_BUSBAR_HEAD_CONNECTION_NAME = "Order number Busbar head connection";
        public static readonly string BUSBAR_HEAD_CONNECTION_NAME = "Busbar head connection";
        /// <summary>
        /// Appended to cleaned property keys to form parameter names, so a key "Rated current"
        /// becomes "Rated current (IFC)".
        /// </summary>
        public static readonly string IFC_PARAMETER_SUFFIX_NAME = " (IFC)";

        /// <summary>
        /// Parameter types with a restricted list
        /// of units matching the Autodesk Revit UI.
        /// </summary>
        public enum RevitUtilsParameterType
        {
            Text,
            Integer,
            Number,
            YesNo,
            Material,
            /// <summary>
            /// getParameterType has no case for FamilyType and throws InvalidOperationException for
            /// it, and GetRevitUtilsParameterType never returns it.
            /// </summary>
            FamilyType,
            // only types matching API 2021 definitions below;
            // please note that this is a partial list only,
            // see RAC 2012 online help:
            /// http://docs.autodesk.com/REVIT/2012/ENU/filesDev/getModule_sdk_index_htm_files_GUID_EF4141BE_F37A_4B28_9A26_354F54E00101_htm.htm
            Length,
            Area,
            Volume,
            Angle,
            Force,
            LinearForce,
            AreaForce,
            Moment,
            /// <summary>
            /// Maps to an empty ForgeTypeId in getParameterType and is what
            /// GetRevitUtilsParameterType returns for any spec not listed here.
            /// </summary>
            Invalid,
        }
        //////////////////////////////////////////////////////////////////////////////////////
        public RevitUtils(ImportParameters context)
        {
            m_context = context;
            // The document is read once here, so m_doc keeps the document the context held at
            // construction even if the context later points elsewhere.
            m_doc = context.Doc;
            m_paramUtils = new ParameterUtils(context);
        }

        /// <summary>
        /// Returns the first Family whose Name equals familyName exactly (case-sensitive, ordinal
        /// comparison), or null when none matches; collector errors are rethrown to the caller.
        /// </summary>
        public Autodesk.Revit.DB.Family getFamily(Document doc, string familyName)
        {
            Autodesk.Revit.DB.Family foundFamily = null;
            try
            {
                FilteredElementCollector col = new FilteredElementCollector(doc);
                // The class filter runs inside the collector, and the name test then runs in LINQ
                // over each Family element it returns.
                List<Element> familyElements = col.OfClass(typeof(Family)).Where(element => element.Name == familyName).ToList();

                if (familyElements != null && familyElements.Count > 0)
                {
                    foundFamily = familyElements.First() as Family;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return foundFamily;
        }

        /// <summary>
        /// Matches on the group type's name, not the instance's name, so when several instances
        /// share one type the first one in collector order is returned.
        /// </summary>
        public Autodesk.Revit.DB.Group getGroup(Document doc, string groupName)
        {
            Autodesk.Revit.DB.Group foundGroup = null;
            try
            {
                FilteredElementCollector col = new FilteredElementCollector(doc);
                // The cast to Group cannot fail because OfClass has already limited the collector
                // to groups.
                List<Element> groupElements = col.OfClass(typeof(Autodesk.Revit.DB.Group)).Where(element => ((Autodesk.Revit.DB.Group)element).GroupType.Name == groupName).ToList();

                if (groupElements != null && groupElements.Count > 0)
                {
                    foundGroup = groupElements.First() as Autodesk.Revit.DB.Group;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return foundGroup;
        }

        /// <summary>
        /// Creates a group from ids in its own transaction and renames its type to name; with an
        /// empty list nothing is created and null is returned. On failure the transaction is rolled
        /// back and the exception rethrown, so no partial group stays in the document.
        /// </summary>
        public Autodesk.Revit.DB.Group placeNewGroup(Document doc, string name, List<ElementId> ids)
        {
            Autodesk.Revit.DB.Group group = null;
            if (ids.Any())
            {
                using (Transaction transaction = new Transaction(doc))
                {
                    transaction.Start("create group");
                    try
                    {
                        group = doc.Create.NewGroup(ids);
                        if (group != null)
                        {
                            // Renaming the GroupType is what lets getGroup find this group again
                            // by name.
                            group.GroupType.Name = name;
                        }
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        transaction.RollBack();
                        throw ex;
                    }
                }
            }
            return group;
        }

        public Document createNewFamilyDocumentFromTemplate(string templateFamilyName)
        {
            Document ifcImportFamDoc = null;

            try
            {
                // The new family document is only opened here; nothing in this method saves it,
                // and failures reach the caller.
                ifcImportFamDoc = m_context.App.NewFamilyDocument(templateFamilyName);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return ifcImportFamDoc;
        }

        public void setFamilyCategory(Autodesk.Revit.DB.Document famDoc, BuiltInCategory category)
        {
            // famDoc must be a family document, because the category is set on its OwnerFamily.
            Autodesk.Revit.DB.Family f = famDoc.OwnerFamily;
            
            using (Transaction tx = new Transaction(famDoc, "change category"))
            {
                tx.Start();
                f.FamilyCategory = Autodesk.Revit.DB.Category.GetCategory(famDoc, new ElementId(category));
                tx.Commit();
            }
        }

        public void setPositioningToNestedFamily(Autodesk.Revit.DB.Document familyDoc)
        {
            Autodesk.Revit.DB.Family family = familyDoc.OwnerFamily;
            Autodesk.Revit.DB.Parameter placeOnLvlPara = family.get_Parameter(BuiltInParameter.FAMILY_ALWAYS_VERTICAL); 
            Autodesk.Revit.DB.Parameter hostedPara = family.get_Parameter(BuiltInParameter.FAMILY_WORK_PLANE_BASED);

            using (Transaction tx = new Transaction(familyDoc))
            {
                tx.Start("change positioning");
                // Both values are written when either one differs, and a family that is already
                // always vertical and not work-plane based is left as is; the transaction is
                // committed in both cases.
                if(placeOnLvlPara.AsInteger() != 1 || hostedPara.AsInteger() != 0)
                {
                    placeOnLvlPara.Set(1);//always vertical
                    hostedPara.Set(0);//not host based
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Walks every reference plane in collector order and returns the first whose Name equals
        /// name exactly (ordinal, case-sensitive), or null when none matches.
        /// </summary>
        public ReferencePlane GetReferencePlaneByName (Document doc, string name)
        {
            ReferencePlane foundPlane = null;
            FilteredElementCollector col = new FilteredElementCollector(doc);
            col.OfClass(typeof(ReferencePlane));
            FilteredElementIterator iter = col.GetElementIterator();
            // Reset puts the iterator before the first element, so the first MoveNext yields the
            // first plane.
            iter.Reset();
            while (iter.MoveNext())
            {
                ReferencePlane plane = iter.Current as ReferencePlane;
                if (plane.Name.Equals(name))
                {
                    foundPlane = plane;
                    break;
                }
            }
            return foundPlane;
        }

        /// <summary>
        /// Same linear search as GetReferencePlaneByName, run over elements of class View; the
        /// first exact name match wins and null means no match.
        /// </summary>
        public View GetViewByName(Document doc, string name)
        {
            View foundView = null;

            FilteredElementCollector col = new FilteredElementCollector(doc);
            col.OfClass(typeof(View));
            FilteredElementIterator iter = col.GetElementIterator();
            iter.Reset();
            while (iter.MoveNext())
            {
                View view = iter.Current as View;
                if (view.Name.Equals(name))
                {
                    foundView = view;
                    break;
                }
            }
            return foundView;
        }

        /// <summary>
        /// Returns the family category's subcategory named categoryName, creating it when absent,
        /// and makes sure it carries a material named categoryName plus "_Material". A null color
        /// returns null before any transaction opens. doc must be a family document, because the
        /// parent category comes from doc.OwnerFamily.
        /// </summary>
        public Category getOrCreateSubCategory(Autodesk.Revit.DB.Document doc, string categoryName, Color color, int transparency)
        {
            if (color == null)
            {
                return null;
            }

            Category familyCategory = doc.OwnerFamily.FamilyCategory;
            Category subCategory = null;
        

            using (Transaction sub = new Transaction(doc))
            {
                try
                {
                    sub.Start("set subcategory");
                    //get color
                    if (familyCategory.SubCategories.Contains(categoryName))
                    {
                        // For an existing subcategory the material is touched only when none is
                        // assigned yet; a material that is already assigned keeps its own color
                        // and transparency, even if different values are passed.
                        subCategory = familyCategory.SubCategories[categoryName];

                        //if color has not been set before, get or create material
                        if (subCategory.Material == null)
                        {
                            // Reuses a material with the derived name when one exists, so
                            // categoryName "Housing" looks for "Housing_Material", and creates it
                            // otherwise.
                            Material mat = getMaterial(doc, categoryName + "_Material");
                            if (mat == null)
                            {
                                ElementId newMatId = Material.Create(doc, categoryName + "_Material");
                                mat = doc.GetElement(newMatId) as Material;
                            }
                            // In this branch the color and transparency are written whether the
                            // material was found or just created, so a reused material gets the
                            // new color.
                            mat.Color = color;
                            mat.Transparency = transparency;

                            subCategory.Material = mat;
                        }
                    }
                    else
                    {
                        subCategory = doc.Settings.Categories.NewSubcategory(familyCategory, categoryName);

                        // Unlike the branch above, a material found by name keeps its own color
                        // and transparency here; only a newly created one receives the passed
                        // values.
                        Material mat = getMaterial(doc, categoryName + "_Material");
                        if (mat == null)
                        {
                            ElementId newMatId = Material.Create(doc, categoryName + "_Material");
                            mat = doc.GetElement(newMatId) as Material;

                            mat.Color = color;
                            mat.Transparency = transparency;
                        }
                        subCategory.Material = mat;
                    }
                    sub.Commit();
                }
                catch (Exception ex)
                {
                    // Rolling back removes a half-created subcategory or material before the
                    // exception is rethrown.
                    sub.RollBack();
                    throw ex;
                }
            }

            return subCategory;
        }

        /// <summary>
        /// Assigns subCat when elem is a GenericForm or ModelText; any other element type goes
        /// through the transaction unchanged. subCat is returned as given in every case.
        /// </summary>
        public Category SetSubCategoryForGeom(Autodesk.Revit.DB.Element elem, Category subCat)
        {
            using (Transaction tx = new Transaction(elem.Document))
            {
                try
                {
                    tx.Start("set subcategory");
                    GenericForm genFormElem = elem as GenericForm;
                    ModelText modelTextElem = elem as ModelText;
                    if (genFormElem != null)
                    {
                        genFormElem.Subcategory = subCat;
                    }
                    else if (modelTextElem != null)
                    {
                        modelTextElem.Subcategory = subCat;
                    }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    tx.RollBack();
                    throw ex;
                }
            }

            return subCat;
        }

        /// <summary>
        /// Gets or creates the subcategory first and assigns it in a second transaction; a null
        /// color returns null and changes nothing.
        /// </summary>
        public Category SetSubCategoryForGeom(Document doc, Autodesk.Revit.DB.Element elem, string categoryName, Color color, int transparency)
        {
            if (color == null)
            {
                return null;
            }
            // This call opens and commits its own transaction on doc, so it must finish before the
            // transaction below starts.
            Category subCategory = getOrCreateSubCategory(doc, categoryName, color, transparency);
      
            using (Transaction tx = new Transaction(doc))
            {
                try
                {
                    tx.Start("set subcategory");
                    GenericForm genFormElem = elem as GenericForm;
                    ModelText modelTextElem = elem as ModelText;
                    if (genFormElem != null)
                    {
                        genFormElem.Subcategory = subCategory;
                    }
                    else if (modelTextElem != null)
                    {
                        modelTextElem.Subcategory = subCategory;
                    }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    tx.RollBack();
                    throw ex;
                }
            }

            return subCategory;
        }

        /// <summary>
        /// Filters by the Materials category rather than by class and returns the first element
        /// named name, cast to Material, or null when none matches.
        /// </summary>
        public Material getMaterial(Document doc, string name)
        {
            FilteredElementCollector col = new FilteredElementCollector(doc);
            col.WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_Materials));

            IEnumerable<Element> materialElements = col.Where(element => element.Name == name);

            if (materialElements.Count() == 0)
            {
                return null;
            }

            return materialElements.First() as Material;
        }

        /// <summary>
        /// Searches the element's solids for the first planar face whose normal matches vector's
        /// direction within IsAlmostEqualTo's default tolerance, and returns null otherwise. Only
        /// Solid objects at the top level of the geometry are looked at, so geometry inside a
        /// GeometryInstance is not searched.
        /// </summary>
        public Autodesk.Revit.DB.PlanarFace GetPlanarFaceByNormal(Element elem, XYZ vector)
        {
            Options opts = m_context.App.Create.NewGeometryOptions();
            // With ComputeReferences set, faces taken from this geometry carry references that
            // other API calls can use.
            opts.ComputeReferences = true;
            GeometryElement geomElem = elem.get_Geometry(opts);

            XYZ normal = vector.Normalize();

            foreach (GeometryObject geomObj in geomElem)
            {
                Solid solid = geomObj as Solid;
                if (null != solid)
                {
                    foreach (Face f in solid.Faces)
                    {
                        Autodesk.Revit.DB.PlanarFace pPlanarFace = f as Autodesk.Revit.DB.PlanarFace;
                        if (pPlanarFace != null)
                        {
                            // The face origin's X and Y are passed as surface parameters; a plane
                            // has the same normal at every parameter, so this choice does not
                            // change the result.
                            UV pUV = new UV(pPlanarFace.Origin.X, pPlanarFace.Origin.Y);
                            // The direction must match in sense too, so a face whose normal is
                            // opposite to vector is not returned.
                            if (pPlanarFace.ComputeNormal(pUV).Normalize().IsAlmostEqualTo(normal))
                            {
                                return pPlanarFace;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Orthogonal projection: subtracts the point's signed distance times the unit normal.
        /// Example: plane through the origin with normal (0,0,2) and p = (1,2,5) gives unit normal
        /// (0,0,1), distance 5 and result (1,2,0).
        /// </summary>
        public XYZ Project(Autodesk.Revit.DB.Plane plane, XYZ p)
        {
            XYZ normal = plane.Normal.Normalize();
            double signDist = SignedDistanceTo(normal, plane.Origin, p);
            return p - signDist * normal;
        }

        /// <summary>
        /// Gives a true distance only when planeNormal has unit length, which is why Project
        /// normalizes first; the result is positive on the side the normal points to.
        /// </summary>
        public double SignedDistanceTo(XYZ planeNormal, XYZ planeOrigin, XYZ p)
        {
            XYZ v = p - planeOrigin;
            return planeNormal.DotProduct(v);
        }

        public Autodesk.Revit.DB.Plane createPlaneByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            return Autodesk.Revit.DB.Plane.CreateByNormalAndOrigin(normal, origin);
        }

        public Autodesk.Revit.DB.Plane createPlaneByXYandOrigin(XYZ xVector, XYZ yVector, XYZ origin)
        {
            // Puts the arguments into the factory's order of origin, X vector, Y vector.
            return Autodesk.Revit.DB.Plane.CreateByOriginAndBasis(origin, xVector, yVector);
        }

        /// <summary>
        /// Maps the enum name of each BuiltInParameter the element has to that parameter's display
        /// name; get_Parameter is called once for every value Enum.GetValues returns.
        /// </summary>
        public static Dictionary<string, string> GetBuiltInParametersByElement(Element element)
        {
            int counter = 0;
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            foreach (BuiltInParameter paraValue in Enum.GetValues(typeof(BuiltInParameter)))
            {
                Autodesk.Revit.DB.Parameter para = element.get_Parameter(paraValue);
                if (para != null)
                {
                    string paraValueString = paraValue.ToString();
                    // When a name is already a key, a numbered suffix is added. The counter is
                    // shared by all keys, so the first repeat becomes "NAME(0)" and a later repeat
                    // of another name becomes "OTHER(1)".
                    if (dictionary.Keys.Contains(paraValueString))
                    {
                        paraValueString += "(" + counter + ")";
                        counter++;
                    }
                    dictionary.Add(paraValueString, para.Definition.Name);
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Places symbol in its own family document at placement and returns the instance through
        /// the out parameter. One Transaction object is committed up to three times: activation and
        /// an optional reference plane, then creation, then positioning through transformInstance.
        /// A failure rolls back only the stage that is open and is rethrown; stages already
        /// committed stay in the document.
        /// </summary>
        public void placeFamilyInstanceInFamily(FamilySymbol symbol, Transform placement, out FamilyInstance instance)
        {
            Document doc = symbol.Document;
            using (Transaction tx = new Transaction(symbol.Document))
            {
                tx.Start("Place Family Instance");
                try
                {
                    //family has to be active for placement
                    if (!symbol.IsActive)
                    {
                        // Activation changes the document, so it runs inside the open transaction
                        // and before NewFamilyInstance.
                        symbol.Activate();
                    }

                    // Sets the symbol to work-plane based so it can be hosted on a reference
                    // plane; the value is written only when the parameter exists.
                    Autodesk.Revit.DB.Parameter planBasedPara = symbol.get_Parameter(BuiltInParameter.FAMILY_WORK_PLANE_BASED);
                    if (planBasedPara != null)
                    {
                        planBasedPara.Set(1);
                    }

                    // Only a placement whose Z axis differs from global Z gets a reference plane;
                    // an upright placement is created at the model origin and moved in the next
                    // stage.
                    if ((!placement.BasisZ.Normalize().IsAlmostEqualTo(XYZ.BasisZ)))
                    {
                        //we need to create a new reference plane if we want to rotate the family
                        ReferencePlane plane = null;
                        // The plane passes through placement.Origin along BasisX with a normal
                        // along BasisZ; it is committed, and the same transaction object is then
                        // started again for the placement.
                        plane = createReferencePlane(doc, placement.Origin, placement.BasisX, placement.BasisZ);
                        tx.Commit();

                        tx.Start();
                        instance = doc.FamilyCreate.NewFamilyInstance(plane.GetReference(), placement.Origin, placement.BasisX, symbol);
                    }
                    else
                    {
                        // Upright case: created at the origin with no rotation, and the
                        // positioning stage moves it to placement.
                        instance = doc.FamilyCreate.NewFamilyInstance(XYZ.Zero, symbol, StructuralType.NonStructural);
                    }
                    tx.Commit();

                    tx.Start("Position Family Instance");
                    //a transformation via the given coordinate system can be estimated very well
                    //using revits rotation functions and a hand full of heuristics, which causes less problems
                    //than a homogeneous transformation might cause
                    if (instance != null)
                    {
                        // placement times the inverse of the current transform is the change that
                        // takes the instance from where it is to where placement wants it, because
                        // (placement · current⁻¹) · current = placement. For an instance with an
                        // identity transform, finalPlace equals placement.
                        Transform inverted = instance.GetTransform().Inverse;

                        Transform finalPlace = placement * inverted;
                        transformInstance(instance, finalPlace);

                    }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    tx.RollBack();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Creates a reference plane in a family document from origin to origin + localXVec with
        /// cut vector localXVec × normal, which lies in the plane. Example: X = (1,0,0) and normal
        /// = (0,1,0) give cut vector (0,0,1), so the plane is XZ with a normal along ±Y. Returns
        /// null instead of throwing; the caller must have a transaction open.
        /// </summary>
        public ReferencePlane createReferencePlane(Document doc, XYZ origin, XYZ localXVec, XYZ normal)
        {
            XYZ freeEnd = origin + localXVec;

            try
            {
                return doc.FamilyCreate.NewReferencePlane(origin, freeEnd, localXVec.CrossProduct(normal), null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Places symbol at placement in a family or project document, unless a family named name
        /// already exists there. In that case nothing is created, instance stays null and
        /// symbolAlreadyExists is set. Because the symbol's family is renamed to name when placing,
        /// a second call with the same name takes the existing path.
        /// </summary>
        public void placeNewFamilyInstance(Autodesk.Revit.DB.FamilySymbol symbol,
            string name,
            Transform placement,
            out FamilyInstance instance,
            out bool symbolAlreadyExists)
        {
            instance = null;
            symbolAlreadyExists = false;

            Document doc = symbol.Document;
            if (getFamily(symbol.Document, name) == null) //if we dont have the same family in the doc
            {
                using (Transaction tx = new Transaction(doc))
                {
                    tx.Start("Place Family Instance");
                    try
                    {
                        // The family rename is what getFamily checks on later calls; the symbol
                        // itself is renamed only when it was inactive.
                        symbol.Family.Name = name;
                        if (!symbol.IsActive)
                        {
                            symbol.Activate();
                            symbol.Name = name;
                        }

                        // A family document needs FamilyCreate and a project document needs
                        // Create; both place a non-structural instance at the placement origin.
                        if (doc.IsFamilyDocument)
                        {
                            instance = doc.FamilyCreate.NewFamilyInstance(placement.Origin, symbol, StructuralType.NonStructural);
                        }
                        else
                        {
                            instance = doc.Create.NewFamilyInstance(placement.Origin, symbol, StructuralType.NonStructural);
                        }
                        // The placement is committed before the LocationPoint is read, and the
                        // same transaction object is started again for the corrections.
                        tx.Commit();
                        tx.Start("Place Family Instance");
                        if (instance != null)
                        {
                            LocationPoint lp = instance.Location as LocationPoint;
                            // Moves the instance by any gap between the requested origin and the
                            // point where it was placed; gaps within IsAlmostEqualTo's tolerance
                            // are skipped.
                            XYZ translation = placement.Origin - lp.Point;
                            if (!translation.IsAlmostEqualTo(XYZ.Zero))
                                ElementTransformUtils.MoveElement(doc, instance.Id, translation);

                            // Only rotation about global Z is applied: the angle of placement's X
                            // axis in the XY plane minus the instance's current rotation. Example:
                            // X axis (0,1,0) and rotation 0 give π/2, a quarter turn about a
                            // vertical line through placement.Origin. Any tilt of placement's Z
                            // axis is not applied here.
                            XYZ innerXVector = placement.OfVector(XYZ.BasisX);
                            double innerAngle = XYZ.BasisX.AngleOnPlaneTo(innerXVector, XYZ.BasisZ) - lp.Rotation;
                            // Angles up to 1e-8 radians in size are not rotated.
                            if (Math.Abs(innerAngle) > 0.00000001)
                            {
                                Autodesk.Revit.DB.Line axis = Autodesk.Revit.DB.Line.CreateUnbound(placement.Origin, XYZ.BasisZ);
                                ElementTransformUtils.RotateElement(doc, instance.Id, axis, innerAngle);
                            }
                        }
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        tx.RollBack();
                        throw ex;
                    }
                }
            }
            else
            {
                symbolAlreadyExists = true;
            }
        }

        /// <summary>
        /// Sets FAMILY_SHARED to 1 on the owner family in its own transaction and returns true;
        /// returns false and changes nothing when the family has no such parameter.
        /// </summary>
        public bool makeFamilyShared(Document familyDocument)
        {
            Autodesk.Revit.DB.Family f = familyDocument.OwnerFamily;
            Autodesk.Revit.DB.Parameter p = f.get_Parameter(BuiltInParameter.FAMILY_SHARED);
            if (p != null)
            {
                using (Transaction t = new Transaction(familyDocument))
                {
                    t.Start("set family shared prameter ");
                    p.Set(1);
                    t.Commit();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces each control character and each character in the set with a space, then trims
        /// the ends and keeps inner spaces. Example: "Rated:Current[A]" becomes "Rated Current A".
        /// An empty string returns an empty string.
        /// </summary>
        public static string createRevitLegalParameterName(string str)
        {
            HashSet<char> illegalCharacters = new HashSet<char>("\\:{}[]|;<>?'~");
            string newStr = "";
            foreach (char c in str)
            {
                if (char.IsControl(c) || illegalCharacters.Contains(c))
                {
                    newStr += " ";
                }
                else
                {
                    newStr += c;
                }
            }
            return newStr.Trim();
        }

        /// <summary>
        /// Inclusive test of the point against the box widened on each axis by the matching
        /// tolerance component, so an X range of 0..10 with tolerance 0.5 accepts 10.5 and rejects
        /// 10.6. Min and Max are used as stored, without the box's Transform.
        /// </summary>
        public bool bBoxContains(BoundingBoxXYZ bBox, XYZ point, XYZ tolerances)
        {
            return bBox.Min.X - tolerances.X <= point.X && bBox.Max.X + tolerances.X >= point.X
                && bBox.Min.Y - tolerances.Y <= point.Y && bBox.Max.Y + tolerances.Y >= point.Y
                && bBox.Min.Z - tolerances.Z <= point.Z && bBox.Max.Z + tolerances.Z >= point.Z;
        }

        /// <summary>
        /// Returns a new box that spans both inputs axis by axis, so X ranges 0..2 and 1..5 give
        /// 0..5. Neither input is changed and their Transforms are not applied, so both boxes must
        /// use the same coordinate system.
        /// </summary>
        public BoundingBoxXYZ Add(BoundingBoxXYZ b1, BoundingBoxXYZ b2)
        {
            BoundingBoxXYZ combined = new BoundingBoxXYZ();

            double x1, x2, y1, y2, z1, z2;
            x1 = b1.Min.X <= b2.Min.X ? b1.Min.X : b2.Min.X;
            y1 = b1.Min.Y <= b2.Min.Y ? b1.Min.Y : b2.Min.Y;
            z1 = b1.Min.Z <= b2.Min.Z ? b1.Min.Z : b2.Min.Z;

            x2 = b1.Max.X >= b2.Max.X ? b1.Max.X : b2.Max.X;
            y2 = b1.Max.Y >= b2.Max.Y ? b1.Max.Y : b2.Max.Y;
            z2 = b1.Max.Z >= b2.Max.Z ? b1.Max.Z : b2.Max.Z;

            combined.Min = new XYZ(x1, y1, z1);
            combined.Max = new XYZ(x2, y2, z2);

            return combined;
        }
        
        /// <summary>
        /// In one transaction, adds a family type named "Default" and writes three property
        /// dictionaries onto family parameters. Manufacturer and ModelLabel go to the built-in
        /// manufacturer and model parameters. Product properties become Identity Data text
        /// parameters named by the cleaned key, and object properties become Electrical text
        /// parameters with the IFC suffix. Returns true whenever the transaction commits, even when
        /// every dictionary is null or empty.
        /// </summary>
        public bool importPropertiesCore(Document familyDocument, Dictionary<string, string> manufacturerProperties, Dictionary<string, string> productProperties, Dictionary<string, string> objectProperties)
        {
            bool modified = false;
            using (Transaction tx = new Transaction(familyDocument))
            {
                tx.Start("create text");
                try
                {
                    // NewType makes the new type current, so the Set calls below write their
                    // values into it.
                    familyDocument.FamilyManager.NewType("Default");

                    if (manufacturerProperties != null && manufacturerProperties.Count > 0)
                    {
                        if (manufacturerProperties.ContainsKey("Manufacturer"))
                        {
                            string manufacturer = manufacturerProperties["Manufacturer"];
                            FamilyParameter familyParameter = familyDocument.FamilyManager.get_Parameter(BuiltInParameter.ALL_MODEL_MANUFACTURER);
                            if (familyParameter != null)
                            {
                                familyDocument.FamilyManager.Set(familyParameter, manufacturer);
                            }
                        }
                        if (manufacturerProperties.ContainsKey("ModelLabel"))
                        {
                            string modelLabel = manufacturerProperties["ModelLabel"];
                            FamilyParameter familyParameter = familyDocument.FamilyManager.get_Parameter(BuiltInParameter.ALL_MODEL_MODEL);
                            if (familyParameter != null)
                            {
                                familyDocument.FamilyManager.Set(familyParameter, modelLabel);
                            }
                        }
                        // Set once the dictionary is non-empty, even when neither key was present.
                        modified = true;
                    }

                    if (productProperties != null && productProperties.Count > 0)
                    {
                        foreach (KeyValuePair<string, string> param in productProperties)
                        {
                            // Product keys are cleaned but get no IFC suffix, so a key can match
                            // an existing family parameter name and overwrite that parameter's
                            // value.
                            string paramName = createRevitLegalParameterName(param.Key);
                            FamilyParameter familyParameter = familyDocument.FamilyManager.get_Parameter(paramName);
                            if (familyParameter == null)
                            {
                                // Added as a type parameter (last argument false) with the Text
                                // spec; getParameterGroup returns the group id unchanged.
                                familyParameter = familyDocument.FamilyManager.AddParameter(paramName, getParameterGroup(GroupTypeId.IdentityData), getParameterType(RevitUtilsParameterType.Text), false);
                            }
                            if (familyParameter != null)
                            {
                                familyDocument.FamilyManager.Set(familyParameter, param.Value);
                            }
                        }
                        modified = true;
                    }

                    if (objectProperties != null && objectProperties.Count > 0)
                    {
                        foreach (KeyValuePair<string, string> param in objectProperties)
                        {
                            // Example: key "Rated current" gives "Rated current (IFC)"; only the
                            // busbar order-number key keeps its plain name.
                            var paramName = createRevitLegalParameterName(param.Key) + IFC_PARAMETER_SUFFIX_NAME;
                            // use the order number of the busbar head connection directly, without suffix
                            if (param.Key == ORDER_NUMBER_BUSBAR_HEAD_CONNECTION_NAME)
                                paramName = ORDER_NUMBER_BUSBAR_HEAD_CONNECTION_NAME;

                            FamilyParameter familyParameter = familyDocument.FamilyManager.get_Parameter(paramName);
                            if (familyParameter == null)
                            {
                                familyParameter = familyDocument.FamilyManager.AddParameter(paramName, getParameterGroup(GroupTypeId.Electrical), getParameterType(RevitUtilsParameterType.Text), false);
                            }
                            if (familyParameter != null)
                            {
                                familyDocument.FamilyManager.Set(familyParameter, param.Value);
                            }
                        }
                    }

                    tx.Commit();
                    modified = true;
                }
                catch (Exception ex)
                {
                    tx.RollBack();
                    throw ex;
                }
            }
            return modified;
        }
        
        /// <summary>
        /// Project-document version of importPropertiesCore: for each property it creates a text
        /// project parameter named with the IFC suffix when groupType lacks it, then sets the value
        /// on groupType through ParameterUtils. The transaction runs on m_doc. Unlike
        /// importPropertiesCore, it returns false when all three dictionaries are null or empty.
        /// </summary>
        public bool importPropertiesAsSharedParameters(GroupType groupType, Dictionary<string, string> manufacturerProperties, Dictionary<string, string> productProperties, Dictionary<string, string> objectProperties)
        {
            bool modified = false;
            using (Transaction tx = new Transaction(m_doc))
            {
                tx.Start("create text");
                try
                {                   
                    if (manufacturerProperties != null && manufacturerProperties.Count > 0)
                    {
                        string propName;
                        string paramName;
                        propName = "Manufacturer";
                        paramName = propName + IFC_PARAMETER_SUFFIX_NAME;
                        if (manufacturerProperties.ContainsKey(propName))
                        {
                            if (m_paramUtils.findParameter(groupType, paramName) == null)
                            {
                                // A new GUID is generated for each created parameter, so the same
                                // name created in two documents gets different GUIDs.
                                m_paramUtils.createProjectParameter(paramName, Guid.NewGuid(), getParameterType(RevitUtilsParameterType.Text), true, true, GroupTypeId.IdentityData, false);
                            }

                            // The second lookup guards the write: the value is set only when the
                            // parameter is now found on groupType.
                            if (m_paramUtils.findParameter(groupType, paramName) != null)
                            {
                                string manufacturer = manufacturerProperties[propName];
                                m_paramUtils.setParameterValue(groupType, paramName, manufacturer);
                            }
                        }
                        // ModelLabel follows the same steps; these two names come from fixed
                        // literals and are not cleaned.
                        propName = "ModelLabel";
                        paramName = propName + IFC_PARAMETER_SUFFIX_NAME;
                        if (manufacturerProperties.ContainsKey(propName))
                        {
                            if (m_paramUtils.findParameter(groupType, paramName) == null)
                            {
                                m_paramUtils.createProjectParameter(paramName, Guid.NewGuid(), getParameterType(RevitUtilsParameterType.Text), true, true, GroupTypeId.IdentityData, false);
                            }

                            if (m_paramUtils.findParameter(groupType, paramName) != null)
                            {
                                string modelLabel = manufacturerProperties[propName];
                                m_paramUtils.setParameterValue(groupType, paramName, modelLabel);
                            }
                        }
                        modified = true;
                    }
                    if (productProperties != null && productProperties.Count > 0)
                    {
                        foreach (KeyValuePair<string, string> param in productProperties)
                        {
                            // Unlike importPropertiesCore, product properties here also carry the
                            // IFC suffix, and they go into Identity Data.
                            string paramName = createRevitLegalParameterName(param.Key) + IFC_PARAMETER_SUFFIX_NAME;
                            if (m_paramUtils.findParameter(groupType, paramName) == null)
                            {
                                m_paramUtils.createProjectParameter(paramName, Guid.NewGuid(), getParameterType(RevitUtilsParameterType.Text), true, true, GroupTypeId.IdentityData, false);
                            }

                            if (m_paramUtils.findParameter(groupType, paramName) != null)
                            {
                                m_paramUtils.setParameterValue(groupType, paramName, param.Value);
                            }
                        }
                        modified = true;
                    }
                    if (objectProperties != null && objectProperties.Count > 0)
                    {
                        foreach (KeyValuePair<string, string> param in objectProperties)
                        {
                            // The name is cleaned and suffixed before the filter below, so the
                            // filter tests the final parameter name.
                            string paramName = createRevitLegalParameterName(param.Key) + IFC_PARAMETER_SUFFIX_NAME;
                            // skip the import preference parameter
                            if (paramName.Contains("Siemens_Import_Preference"))
                                continue;
                            if (m_paramUtils.findParameter(groupType, paramName) == null)
                            {
                                m_paramUtils.createProjectParameter(paramName, Guid.NewGuid(), getParameterType(RevitUtilsParameterType.Text), true, true, GroupTypeId.Electrical, false);
                            }

                            if (m_paramUtils.findParameter(groupType, paramName) != null)
                            {
                                m_paramUtils.setParameterValue(groupType, paramName, param.Value);
                            }
                        }
                        modified = true;
                    }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    tx.RollBack();
                    throw ex;
                }
            }
            return modified;
        }

        /// <summary>
        /// Builds one planar 100 by 100 square face in the z = 0 plane with a Solid-type
        /// BRepBuilder and returns the finished builder. Its loop lists edges 1, 4, 3, 2 with the
        /// same flags as the bottom face of CreateCubeImpl.
        /// </summary>
        private BRepBuilder CreateFaceImpl()
        {
            BRepBuilder bBuilder = new BRepBuilder(BRepType.Solid);

            Autodesk.Revit.DB.Plane p1 = Autodesk.Revit.DB.Plane.CreateByOriginAndBasis(new XYZ(50, 50, 0), new XYZ(1, 0, 0), new XYZ(0, 1, 0));

            BRepBuilderGeometryId face1Index = bBuilder.AddFace(BRepBuilderSurfaceGeometry.Create(p1, null), true);

            BRepBuilderEdgeGeometry edge1 = BRepBuilderEdgeGeometry.Create(new XYZ(100, 0, 0), new XYZ(100, 100, 0));

            BRepBuilderEdgeGeometry edge2 = BRepBuilderEdgeGeometry.Create(new XYZ(100, 100, 0), new XYZ(0, 100, 0));

            BRepBuilderEdgeGeometry edge3 = BRepBuilderEdgeGeometry.Create(new XYZ(0, 100, 0), new XYZ(0, 0, 0));

            BRepBuilderEdgeGeometry edge4 = BRepBuilderEdgeGeometry.Create(new XYZ(0, 0, 0), new XYZ(100, 0, 0));


            BRepBuilderGeometryId id1 = bBuilder.AddEdge(edge1);
            BRepBuilderGeometryId id2 = bBuilder.AddEdge(edge2);
            BRepBuilderGeometryId id3 = bBuilder.AddEdge(edge3);
            BRepBuilderGeometryId id4 = bBuilder.AddEdge(edge4);
            BRepBuilderGeometryId face1loop1 = bBuilder.AddLoop(face1Index);
            bBuilder.AddCoEdge(face1loop1, id1, true);
            bBuilder.AddCoEdge(face1loop1, id4, true);
            bBuilder.AddCoEdge(face1loop1, id3, true);
            bBuilder.AddCoEdge(face1loop1, id2, true);
            bBuilder.FinishLoop(face1loop1);
            bBuilder.FinishFace(face1Index);
            bBuilder.Finish();

            return bBuilder;

        }

        /// <summary>
        /// Creates a DirectShape in the Electrical Equipment category that holds the cube from
        /// CreateCubeImpl, in its own transaction. Returns null when the solid is missing or
        /// creation fails; exceptions are caught here and not rethrown.
        /// </summary>
        public static DirectShape CreateDirectShape(Document doc)
        {
            DirectShape box = null;

            try
            {
                // Building the solid needs no document, so it happens before the transaction
                // starts.
                Solid sol = CreateCubeImpl().GetResult();

                if (sol != null)
                {
                
                    using (Transaction tx = new Transaction(doc, "CreateCube"))
                    {
                        tx.Start();
                        try
                        {
                            box = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_ElectricalEquipment));

                            if (box != null)
                            {
                                box.ApplicationId = "TestCreateCube";
                                box.ApplicationDataId = "Cube";

                                List<GeometryObject> list = new List<GeometryObject>();
                                list.Add(sol);

                                // The shape is set with the Plan target view type, passing a list
                                // that holds only the cube solid.
                                box.SetShape(list, DirectShapeTargetViewType.Plan);

                                tx.Commit();
                            }
                            else
                            {
                                

                                // A null element is rolled back so the transaction leaves nothing
                                // behind, and box stays null.
                                tx.RollBack();
                            }
                        }
                        catch (Exception)
                        {
                           

                            tx.RollBack();
                        }
                    }
                    return box;

                }
            }
            catch (Exception)
            {
                
            }
            return box;
        }

        /// <summary>
        /// Describes the cube from (0,0,0) to (100,100,100) as six planar faces, each with one
        /// four-edge loop, sharing twelve edges. Each edge is added once and used by exactly two
        /// faces, with opposite co-edge flags, so the faces close into one shell.
        /// </summary>
        private static BRepBuilder CreateCubeImpl()
        {
            BRepBuilder bBuilder = new BRepBuilder(BRepType.Solid);
            Autodesk.Revit.DB.Plane p1 = Autodesk.Revit.DB.Plane.CreateByOriginAndBasis(new XYZ(50, 50, 0), new XYZ(1, 0, 0), new XYZ(0, 1, 0));
            Autodesk.Revit.DB.Plane p2 = Autodesk.Revit.DB.Plane.CreateByOriginAndBasis(new XYZ(50, 50, 100), new XYZ(1, 0, 0), new XYZ(0, 1, 0));
            Autodesk.Revit.DB.Plane p3 = Autodesk.Revit.DB.Plane.CreateByOriginAndBasis(new XYZ(100, 50, 50), new XYZ(0, 0, 1), new XYZ(0, 1, 0));
            Autodesk.Revit.DB.Plane p4 = Autodesk.Revit.DB.Plane.CreateByOriginAndBasis(new XYZ(0, 50, 50), new XYZ(0, 0, 1), new XYZ(0, 1, 0));
            Autodesk.Revit.DB.Plane p5 = Autodesk.Revit.DB.Plane.CreateByOriginAndBasis(new XYZ(50, 0, 50), new XYZ(0, 0, 1), new XYZ(1, 0, 0));
            Autodesk.Revit.DB.Plane p6 = Autodesk.Revit.DB.Plane.CreateByOriginAndBasis(new XYZ(50, 100, 50), new XYZ(0, 0, 1), new XYZ(1, 0, 0));
            // The AddFace flag marks faces whose outward side is opposite to the plane normal. The
            // bottom plane's normal X × Y is +Z, so it is flagged; the x = 100 plane's normal
            // (0,0,1) × (0,1,0) is −X, so it is flagged too; the top, with normal +Z, is not.
            BRepBuilderGeometryId face1Index = bBuilder.AddFace(BRepBuilderSurfaceGeometry.Create(p1, null), true);
            BRepBuilderGeometryId face2Index = bBuilder.AddFace(BRepBuilderSurfaceGeometry.Create(p2, null), false);
            BRepBuilderGeometryId face3Index = bBuilder.AddFace(BRepBuilderSurfaceGeometry.Create(p3, null), true);
            BRepBuilderGeometryId face4Index = bBuilder.AddFace(BRepBuilderSurfaceGeometry.Create(p4, null), false);
            // face5Index is built on p6 (y = 100) and face6Index on p5 (y = 0), matching the loops
            // below that use edges 2, 6 and 4, 8.
            BRepBuilderGeometryId face5Index = bBuilder.AddFace(BRepBuilderSurfaceGeometry.Create(p6, null), false);
            BRepBuilderGeometryId face6Index = bBuilder.AddFace(BRepBuilderSurfaceGeometry.Create(p5, null), true);
            // Edges 1 to 4 ring the bottom at z = 0, edges 5 to 8 ring the top at z = 100 in the
            // same order, and edges 9 to 12 are the verticals at the corners (100,100), (0,100),
            // (0,0) and (100,0).
            BRepBuilderEdgeGeometry edge1 = BRepBuilderEdgeGeometry.Create(new XYZ(100, 0, 0), new XYZ(100, 100, 0));
            BRepBuilderEdgeGeometry edge2 = BRepBuilderEdgeGeometry.Create(new XYZ(100, 100, 0), new XYZ(0, 100, 0));
            BRepBuilderEdgeGeometry edge3 = BRepBuilderEdgeGeometry.Create(new XYZ(0, 100, 0), new XYZ(0, 0, 0));
            BRepBuilderEdgeGeometry edge4 = BRepBuilderEdgeGeometry.Create(new XYZ(0, 0, 0), new XYZ(100, 0, 0));
            BRepBuilderEdgeGeometry edge5 = BRepBuilderEdgeGeometry.Create(new XYZ(100, 0, 100), new XYZ(100, 100, 100));
            BRepBuilderEdgeGeometry edge6 = BRepBuilderEdgeGeometry.Create(new XYZ(100, 100, 100), new XYZ(0, 100, 100));
            BRepBuilderEdgeGeometry edge7 = BRepBuilderEdgeGeometry.Create(new XYZ(0, 100, 100), new XYZ(0, 0, 100));
            BRepBuilderEdgeGeometry edge8 = BRepBuilderEdgeGeometry.Create(new XYZ(0, 0, 100), new XYZ(100, 0, 100));
            BRepBuilderEdgeGeometry edge9 = BRepBuilderEdgeGeometry.Create(new XYZ(100, 100, 0), new XYZ(100, 100, 100));
            BRepBuilderEdgeGeometry edge10 = BRepBuilderEdgeGeometry.Create(new XYZ(0, 100, 0), new XYZ(0, 100, 100));
            BRepBuilderEdgeGeometry edge11 = BRepBuilderEdgeGeometry.Create(new XYZ(0, 0, 0), new XYZ(0, 0, 100));
            BRepBuilderEdgeGeometry edge12 = BRepBuilderEdgeGeometry.Create(new XYZ(100, 0, 0), new XYZ(100, 0, 100));
            BRepBuilderGeometryId id1 = bBuilder.AddEdge(edge1);
            BRepBuilderGeometryId id2 = bBuilder.AddEdge(edge2);
            BRepBuilderGeometryId id3 = bBuilder.AddEdge(edge3);
            BRepBuilderGeometryId id4 = bBuilder.AddEdge(edge4);
            BRepBuilderGeometryId id5 = bBuilder.AddEdge(edge5);
            BRepBuilderGeometryId id6 = bBuilder.AddEdge(edge6);
            BRepBuilderGeometryId id7 = bBuilder.AddEdge(edge7);
            BRepBuilderGeometryId id8 = bBuilder.AddEdge(edge8);
            BRepBuilderGeometryId id9 = bBuilder.AddEdge(edge9);
            BRepBuilderGeometryId id10 = bBuilder.AddEdge(edge10);
            BRepBuilderGeometryId id11 = bBuilder.AddEdge(edge11);
            BRepBuilderGeometryId id12 = bBuilder.AddEdge(edge12);
            BRepBuilderGeometryId face1loop1 = bBuilder.AddLoop(face1Index);
            BRepBuilderGeometryId face2loop1 = bBuilder.AddLoop(face2Index);
            BRepBuilderGeometryId face3loop1 = bBuilder.AddLoop(face3Index);
            BRepBuilderGeometryId face4loop1 = bBuilder.AddLoop(face4Index);
            BRepBuilderGeometryId face5loop1 = bBuilder.AddLoop(face5Index);
            BRepBuilderGeometryId face6loop1 = bBuilder.AddLoop(face6Index);
            // The third AddCoEdge argument reverses the co-edge against its edge's own direction;
            // for example, edge 1 is used unreversed by the bottom face and reversed by the x =
            // 100 face.
            bBuilder.AddCoEdge(face1loop1, id1, true);
            bBuilder.AddCoEdge(face1loop1, id4, true);
            bBuilder.AddCoEdge(face1loop1, id3, true);
            bBuilder.AddCoEdge(face1loop1, id2, true);
            bBuilder.FinishLoop(face1loop1);
            bBuilder.FinishFace(face1Index);
            bBuilder.AddCoEdge(face2loop1, id5, false);
            bBuilder.AddCoEdge(face2loop1, id6, false);
            bBuilder.AddCoEdge(face2loop1, id7, false);
            bBuilder.AddCoEdge(face2loop1, id8, false);
            bBuilder.FinishLoop(face2loop1);
            bBuilder.FinishFace(face2Index);
            bBuilder.AddCoEdge(face3loop1, id1, false);
            bBuilder.AddCoEdge(face3loop1, id9, false);
            bBuilder.AddCoEdge(face3loop1, id5, true);
            bBuilder.AddCoEdge(face3loop1, id12, true);
            bBuilder.FinishLoop(face3loop1);
            bBuilder.FinishFace(face3Index);
            bBuilder.AddCoEdge(face4loop1, id3, false);
            bBuilder.AddCoEdge(face4loop1, id11, false);
            bBuilder.AddCoEdge(face4loop1, id7, true);
            bBuilder.AddCoEdge(face4loop1, id10, true);
            bBuilder.FinishLoop(face4loop1);
            bBuilder.FinishFace(face4Index);
            bBuilder.AddCoEdge(face5loop1, id2, false);
            bBuilder.AddCoEdge(face5loop1, id10, false);
            bBuilder.AddCoEdge(face5loop1, id6, true);
            bBuilder.AddCoEdge(face5loop1, id9, true);
            bBuilder.FinishLoop(face5loop1);
            bBuilder.FinishFace(face5Index);
            bBuilder.AddCoEdge(face6loop1, id4, false);
            bBuilder.AddCoEdge(face6loop1, id12, false);
            bBuilder.AddCoEdge(face6loop1, id8, true);
            bBuilder.AddCoEdge(face6loop1, id11, true);
            bBuilder.FinishLoop(face6loop1);
            bBuilder.FinishFace(face6Index);
            bBuilder.Finish();

            return bBuilder;

        }

        /// <summary>
        /// Compare the directions of two vectors.
        /// Use a precision of AngleEpsilon in radians.
        /// </summary>
        public static bool parallel(XYZ vec1, XYZ vec2)
        {
            // The cross product of the unit vectors has length sin θ, so this accepts angles whose
            // sine is below 1e-9; opposite vectors count as parallel too.
            var cross = vec1.Normalize().CrossProduct(vec2.Normalize());
            return cross.GetLength() < AngleEpsilon;
        }

        /// <summary>
        /// Test whether two vectors point in the same direction.
        /// </summary>
        public static bool sameDirection(XYZ vec1, XYZ vec2)
        {
            // The difference of two unit vectors has length 2·sin(θ/2), so opposite vectors, which
            // differ by length 2, are rejected.
            var difference = vec1.Normalize() - vec2.Normalize();
            return difference.GetLength() < AngleEpsilon;
        }

        /// <summary>
        /// Applies transform to the instance as rotations about global axes through the origin,
        /// then a translation by transform.Origin; the caller must have a transaction open.
        /// Fixed-axis rotations about X, then Y, then Z compose to Rz·Ry·Rx, the order
        /// decomposeTransformation solves for, and rotating before moving matches how a Transform
        /// maps a point, R·p + t, so reordering these blocks changes the result.
        /// </summary>
        public static void transformInstance(FamilyInstance familyInstance, Transform transform)
        {
            decomposeTransformation(transform, out XYZ translation, out XYZ scaling, out XYZ rotation);

            // Angles and translations within tolerance are skipped, and when all of them are, the
            // element is not touched at all.
            bool rotationX = Math.Abs(rotation.X) > AngleEpsilon;
            bool rotationY = Math.Abs(rotation.Y) > AngleEpsilon;
            bool rotationZ = Math.Abs(rotation.Z) > AngleEpsilon;
            bool translationV = !translation.IsAlmostEqualTo(XYZ.Zero, DistanceEpsilon);

            if (rotationX || rotationY || rotationZ || translationV)
            {
                if (rotationX)
                {
                    //Rotation around (global) X-Axis
                    applyRotation(familyInstance, XYZ.Zero, XYZ.BasisX, rotation.X);
                }
                if (rotationY)
                {
                    //Rotation around (global) Y-Axis
                    applyRotation(familyInstance, XYZ.Zero, XYZ.BasisY, rotation.Y);
                }
                if (rotationZ)
                {
                    //Rotation around (global) Z-Axis
                    applyRotation(familyInstance, XYZ.Zero, XYZ.BasisZ, rotation.Z);
                }
                if (translationV)
                {
                    //Translation
                    applyTranslation(familyInstance, translation);
                }
            }

        }

        static void applyRotation(FamilyInstance familyInstance, XYZ origin, XYZ rotAxis, double angle)
        {
            // Rotates about an unbounded line through origin along rotAxis; angle is in radians.
            var axis = Autodesk.Revit.DB.Line.CreateUnbound(origin, rotAxis);
            ElementTransformUtils.RotateElement(familyInstance.Document, familyInstance.Id, axis, angle);
        }

        static void applyTranslation(FamilyInstance familyInstance, XYZ translation)
        {
            try
            {
                // An InvalidOperationException from the move is passed on to the caller.
                ElementTransformUtils.MoveElement(familyInstance.Document, familyInstance.Id, translation);
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException e)
            {
                throw e;
            }
        }

        static void decomposeTransformation(Transform transformation,
            out XYZ translation, out XYZ scaling, out XYZ rotation)
        {
            // Splits the transform into its origin as translation, a uniform scale with X negated
            // when mirrored, and angles (a, b, c) about X, Y and Z. The bases are normalized so
            // the angles reflect orientation only.
            XYZ orig = transformation.Origin;
            XYZ basisX = transformation.BasisX.Normalize();
            XYZ basisY = transformation.BasisY.Normalize();
            XYZ basisZ = transformation.BasisZ.Normalize();
            translation = new XYZ(orig.X, orig.Y, orig.Z);
            scaling = new XYZ(transformation.Scale, transformation.Scale, transformation.Scale);

            if (isMirrored(transformation))
            {
                //Mirroring inverts the X-Axis
                scaling = new XYZ(-scaling.X, scaling.Y, scaling.Z);
                // Negating X turns a left-handed basis right-handed, so the angles below describe
                // a real rotation.
                basisX = basisX.Negate();
            }

            //Calculation of rotation angles for each axis
            
            //Using double zyx
            //https://en.wikipedia.org/wiki/Euler_angles
            //https://stackoverflow.com/questions/701075/what-is-the-formula-for-doing-euler-angles-in-zyx
            //https://eecs.qmul.ac.uk/~gslabaugh/publications/euler.pdf
            //
            //as long as a very special constellation, which is given for us
            //is fulfilled, namely b != +-(Pi/2) (+-90°), there should be no gimbal log
            //https://en.wikipedia.org/wiki/Gimbal_lock
            //
            //But as we lack a valid solution for the crucial happening constellation,
            //we make use of heuristics, again for the same reasons. This should do the job
            //and should prevent the algorithm to break up cases in math-book solutions 
            //with singularities and according workarounds by common sense
            
            //double z
            double a = Math.Sqrt(basisY.Z * basisY.Z + basisZ.Z * basisZ.Z) < DistanceEpsilon ? 0 : Math.Atan2(basisY.Z, basisZ.Z);
            // a, the angle about X, is atan2 of the Z components of the Y and Z axes, forced to 0
            // when both are within DistanceEpsilon of zero, which happens when X points along ±Z.
            // Example: a 90° turn about X has Y = (0,0,1) and Z = (0,−1,0), giving a = atan2(1, 0)
            // = π/2.
            double cosa = Math.Cos(a);
            //y
            double cosbSquared = basisX.X * basisX.X + basisX.Y * basisX.Y;
            double cosb = Math.Sqrt(cosbSquared);
            // b, the angle about Y, stays within [−π/2, π/2] because its cosine term is never
            // negative. Example: X axis (0,0,−1) gives atan2(1, 0) = π/2.
            double b = Math.Atan2(-basisX.Z, cosb);
            //x
            double sina = Math.Sin(a);
            // With a = 0 this reduces to c = atan2(−Y.x, Y.y). Example: a 30° turn about Z has Y =
            // (−0.5, 0.866, 0), which gives c = 30°.
            double c = Math.Atan2(sina * basisZ.X - cosa * basisY.X, cosa * basisY.Y - sina * basisZ.Y);

            // Stored as (about X, about Y, about Z), the order in which transformInstance reads
            // the components.
            rotation = new XYZ(a, b, c);
        }

        public static bool isMirrored(Transform transformation)
        {
            XYZ basisX = transformation.BasisX;
            XYZ basisY = transformation.BasisY;
            XYZ basisZ = transformation.BasisZ;
            XYZ cross = basisX.CrossProduct(basisY);
            // The scalar triple product (X × Y)·Z is negative exactly when the basis is
            // left-handed. Example: X = (−1,0,0), Y = (0,1,0), Z = (0,0,1) give (0,0,−1)·Z = −1.
            double det = cross.DotProduct(basisZ);

            return det < 0.0;
        }

        //don't use this method, just for debugging
        public static void drawCircle(Document doc, XYZ coordinate)
        {
            // Draws a full model arc of radius 0.5 internal units around coordinate in a new
            // horizontal sketch plane; failures from arc or curve creation are rolled back and not
            // rethrown.
            using (Transaction tx = new Transaction(doc, "draw circle"))
            {
                tx.Start();
                Autodesk.Revit.DB.Plane plane = Autodesk.Revit.DB.Plane.CreateByNormalAndOrigin(XYZ.BasisZ, coordinate);
                SketchPlane sketchPlane = SketchPlane.Create(doc, plane);
                try
                {
                    Autodesk.Revit.DB.Arc arc = Autodesk.Revit.DB.Arc.Create(coordinate, 0.5, 0, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY);
                    doc.Create.NewModelCurve(arc, sketchPlane);
                    tx.Commit();
                }
                catch (Exception)
                {
                    tx.RollBack();
                }
            }
        }
        
        /// <summary>
        /// Returns its argument unchanged; the import methods pass GroupTypeId values through it
        /// when adding parameters.
        /// </summary>
        public static ForgeTypeId getParameterGroup(ForgeTypeId builtInGroup)
        {
            return builtInGroup;
        }

        public static bool definitionMatchesType(Definition definition, RevitUtilsParameterType type)
        {
            ForgeTypeId revitType = getParameterType(type);
            // True only when the definition's data type equals the spec for type; for FamilyType,
            // getParameterType throws instead of this returning false.
            return definition.GetDataType() == revitType;
        }

        /// <summary>
        /// Return a RevitUtilsParameterType from a Definition instance.
        /// </summary>
        public static RevitUtilsParameterType GetFromDefinition(Definition def)
        {
            // Any data type that GetRevitUtilsParameterType does not list comes back as Invalid.
            return GetRevitUtilsParameterType(def.GetDataType());
        }

        /// <summary>
        /// Return a RevitUtilsParameterType from an ExternalDefinition instance.
        /// </summary>
        public static RevitUtilsParameterType GetFromExternalDefinition(ExternalDefinition def)
        {
            return GetRevitUtilsParameterType(def.GetDataType());
        }

        /// <summary>
        /// Return a RevitUtilsParameterType from an InternalDefinition instance.
        /// </summary>
        public static RevitUtilsParameterType GetFromInternalDefinition(InternalDefinition def)
        {
            return GetRevitUtilsParameterType(def.GetDataType());
        }

        public static string GetLabelFor(RevitUtilsParameterType type)
        {
            // Gets the label through getParameterType, so FamilyType throws here too, and Invalid
            // passes an empty ForgeTypeId to LabelUtils.
            return LabelUtils.GetLabelForSpec(getParameterType(type));
        }

        public static ForgeTypeId getParameterType(RevitUtilsParameterType type)
        {
            // Each supported member maps to one spec id; FamilyType has no case and ends in the
            // default branch.
            switch (type)
            {
                case RevitUtilsParameterType.Text:
                    return SpecTypeId.String.Text;

                case RevitUtilsParameterType.Integer:
                    return SpecTypeId.Int.Integer;

                case RevitUtilsParameterType.Number:
                    return SpecTypeId.Number; // API 2021 update

                case RevitUtilsParameterType.YesNo:
                    return SpecTypeId.Boolean.YesNo;

                case RevitUtilsParameterType.Material:
                    return SpecTypeId.Reference.Material;

                case RevitUtilsParameterType.Invalid:
                    return new ForgeTypeId();

                case RevitUtilsParameterType.Angle:
                    return SpecTypeId.Angle;

                case RevitUtilsParameterType.Length:
                    return SpecTypeId.Length;

                case RevitUtilsParameterType.Area:
                    return SpecTypeId.Area;

                case RevitUtilsParameterType.Volume:
                    return SpecTypeId.Volume;

                case RevitUtilsParameterType.Force:
                    return SpecTypeId.Force;

                case RevitUtilsParameterType.LinearForce:
                    return SpecTypeId.LinearForce;

                case RevitUtilsParameterType.AreaForce:
                    return SpecTypeId.AreaForce;

                case RevitUtilsParameterType.Moment:
                    return SpecTypeId.Moment;

                default:
                    // Reached only by FamilyType or by a value outside the enum cast from an
                    // integer.
                    throw new System.InvalidOperationException(string.Format(
                        "Unsupported parameter type '{0}'!", type.ToString()));
            }
        }


        /// <summary>
        /// Reverse of getParameterType, tested in order with ForgeTypeId equality. It never yields
        /// FamilyType, and an empty or unknown id gives Invalid, so Invalid maps to the empty id
        /// and back.
        /// </summary>
        static RevitUtilsParameterType GetRevitUtilsParameterType(ForgeTypeId type)
        {
            if (type == SpecTypeId.String.Text)
                return RevitUtilsParameterType.Text;
            if (type == SpecTypeId.Int.Integer)
                return RevitUtilsParameterType.Integer;
            if (type == SpecTypeId.Number)
                return RevitUtilsParameterType.Number;
            if (type == SpecTypeId.Boolean.YesNo)
                return RevitUtilsParameterType.YesNo;
            if (type == SpecTypeId.Reference.Material)
                return RevitUtilsParameterType.Material;
            if (type == SpecTypeId.Angle)
                return RevitUtilsParameterType.Angle;
            if (type == SpecTypeId.Length)
                return RevitUtilsParameterType.Length;
            if (type == SpecTypeId.Area)
                return RevitUtilsParameterType.Area;
            if (type == SpecTypeId.Volume)
                return RevitUtilsParameterType.Volume;
            if (type == SpecTypeId.Force)
                return RevitUtilsParameterType.Force;
            if (type == SpecTypeId.LinearForce)
                return RevitUtilsParameterType.LinearForce;
            if (type == SpecTypeId.AreaForce)
                return RevitUtilsParameterType.AreaForce;
            if (type == SpecTypeId.Moment)
                return RevitUtilsParameterType.Moment;
            return RevitUtilsParameterType.Invalid;
        }
     
    }

}
