// Stand-in for the native SlopIfc engine: a small table of IFC4 entity types, the ones that common
// building models hold and that geometry, validation and georeferencing read. A type outside the
// table keeps the name written in the file and has no attribute names.
#include "model.h"

#include <cctype>

namespace slopifc {
namespace {

struct Row {
    const char* name;
    const char* super;
    const char* own;  // comma-separated attribute names that the type adds to its supertype's
};

const Row rows[] = {
    {"IfcRoot", "", "GlobalId,OwnerHistory,Name,Description"},
    {"IfcObjectDefinition", "IfcRoot", ""},
    {"IfcContext", "IfcObjectDefinition", "ObjectType,LongName,Phase,RepresentationContexts,UnitsInContext"},
    {"IfcProject", "IfcContext", ""},
    {"IfcObject", "IfcObjectDefinition", "ObjectType"},
    {"IfcProduct", "IfcObject", "ObjectPlacement,Representation"},
    {"IfcSpatialElement", "IfcProduct", "LongName"},
    {"IfcSpatialStructureElement", "IfcSpatialElement", "CompositionType"},
    {"IfcSite", "IfcSpatialStructureElement", "RefLatitude,RefLongitude,RefElevation,LandTitleNumber,SiteAddress"},
    {"IfcBuilding", "IfcSpatialStructureElement", "ElevationOfRefHeight,ElevationOfTerrain,BuildingAddress"},
    {"IfcBuildingStorey", "IfcSpatialStructureElement", "Elevation"},
    {"IfcSpace", "IfcSpatialStructureElement", "PredefinedType,ElevationWithFlooring"},
    {"IfcElement", "IfcProduct", "Tag"},
    {"IfcBuildingElement", "IfcElement", ""},
    {"IfcWall", "IfcBuildingElement", "PredefinedType"},
    {"IfcWallStandardCase", "IfcWall", ""},
    {"IfcSlab", "IfcBuildingElement", "PredefinedType"},
    {"IfcColumn", "IfcBuildingElement", "PredefinedType"},
    {"IfcBeam", "IfcBuildingElement", "PredefinedType"},
    {"IfcMember", "IfcBuildingElement", "PredefinedType"},
    {"IfcPlate", "IfcBuildingElement", "PredefinedType"},
    {"IfcRoof", "IfcBuildingElement", "PredefinedType"},
    {"IfcStair", "IfcBuildingElement", "PredefinedType"},
    {"IfcRailing", "IfcBuildingElement", "PredefinedType"},
    {"IfcCovering", "IfcBuildingElement", "PredefinedType"},
    {"IfcFooting", "IfcBuildingElement", "PredefinedType"},
    {"IfcBuildingElementProxy", "IfcBuildingElement", "PredefinedType"},
    {"IfcDoor", "IfcBuildingElement", "OverallHeight,OverallWidth,PredefinedType,OperationType,UserDefinedOperationType"},
    {"IfcWindow", "IfcBuildingElement", "OverallHeight,OverallWidth,PredefinedType,PartitioningType,UserDefinedPartitioningType"},
    {"IfcFurnishingElement", "IfcElement", ""},
    {"IfcFeatureElement", "IfcElement", ""},
    {"IfcFeatureElementSubtraction", "IfcFeatureElement", ""},
    {"IfcOpeningElement", "IfcFeatureElementSubtraction", "PredefinedType"},
    {"IfcStructuralItem", "IfcProduct", ""},
    {"IfcStructuralMember", "IfcStructuralItem", ""},
    {"IfcStructuralCurveMember", "IfcStructuralMember", "PredefinedType,Axis"},
    {"IfcStructuralSurfaceMember", "IfcStructuralMember", "PredefinedType,Thickness"},
    {"IfcRelationship", "IfcRoot", ""},
    {"IfcRelDecomposes", "IfcRelationship", ""},
    {"IfcRelAggregates", "IfcRelDecomposes", "RelatingObject,RelatedObjects"},
    {"IfcRelVoidsElement", "IfcRelDecomposes", "RelatingBuildingElement,RelatedOpeningElement"},
    {"IfcRelConnects", "IfcRelationship", ""},
    {"IfcRelContainedInSpatialStructure", "IfcRelConnects", "RelatedElements,RelatingStructure"},
    {"IfcRelDefines", "IfcRelationship", ""},
    {"IfcRelDefinesByProperties", "IfcRelDefines", "RelatedObjects,RelatingPropertyDefinition"},
    {"IfcRelAssociates", "IfcRelationship", "RelatedObjects"},
    {"IfcRelAssociatesMaterial", "IfcRelAssociates", "RelatingMaterial"},
    {"IfcPropertyDefinition", "IfcRoot", ""},
    {"IfcPropertySetDefinition", "IfcPropertyDefinition", ""},
    {"IfcPropertySet", "IfcPropertySetDefinition", "HasProperties"},
    {"IfcElementQuantity", "IfcPropertySetDefinition", "MethodOfMeasurement,Quantities"},
    {"IfcPropertyAbstraction", "", ""},
    {"IfcProperty", "IfcPropertyAbstraction", "Name,Description"},
    {"IfcSimpleProperty", "IfcProperty", ""},
    {"IfcPropertySingleValue", "IfcSimpleProperty", "NominalValue,Unit"},
    {"IfcOwnerHistory", "", "OwningUser,OwningApplication,State,ChangeAction,LastModifiedDate,LastModifyingUser,LastModifyingApplication,CreationDate"},
    {"IfcPerson", "", "Identification,FamilyName,GivenName,MiddleNames,PrefixTitles,SuffixTitles,Roles,Addresses"},
    {"IfcOrganization", "", "Identification,Name,Description,Roles,Addresses"},
    {"IfcPersonAndOrganization", "", "ThePerson,TheOrganization,Roles"},
    {"IfcApplication", "", "ApplicationDeveloper,Version,ApplicationFullName,ApplicationIdentifier"},
    {"IfcMaterial", "", "Name,Description,Category"},
    {"IfcUnitAssignment", "", "Units"},
    {"IfcNamedUnit", "", "Dimensions,UnitType"},
    {"IfcSIUnit", "IfcNamedUnit", "Prefix,Name"},
    {"IfcConversionBasedUnit", "IfcNamedUnit", "Name,ConversionFactor"},
    {"IfcMeasureWithUnit", "", "ValueComponent,UnitComponent"},
    {"IfcDimensionalExponents", "", "LengthExponent,MassExponent,TimeExponent,ElectricCurrentExponent,ThermodynamicTemperatureExponent,AmountOfSubstanceExponent,LuminousIntensityExponent"},
    {"IfcRepresentationContext", "", "ContextIdentifier,ContextType"},
    {"IfcGeometricRepresentationContext", "IfcRepresentationContext", "CoordinateSpaceDimension,Precision,WorldCoordinateSystem,TrueNorth"},
    {"IfcGeometricRepresentationSubContext", "IfcGeometricRepresentationContext", "ParentContext,TargetScale,TargetView,UserDefinedTargetView"},
    {"IfcCoordinateOperation", "", "SourceCRS,TargetCRS"},
    {"IfcMapConversion", "IfcCoordinateOperation", "Eastings,Northings,OrthogonalHeight,XAxisAbscissa,XAxisOrdinate,Scale"},
    {"IfcCoordinateReferenceSystem", "", "Name,Description,GeodeticDatum,VerticalDatum"},
    {"IfcProjectedCRS", "IfcCoordinateReferenceSystem", "MapProjection,MapZone,MapUnit"},
    {"IfcObjectPlacement", "", ""},
    {"IfcLocalPlacement", "IfcObjectPlacement", "PlacementRelTo,RelativePlacement"},
    {"IfcProductRepresentation", "", "Name,Description,Representations"},
    {"IfcProductDefinitionShape", "IfcProductRepresentation", ""},
    {"IfcRepresentation", "", "ContextOfItems,RepresentationIdentifier,RepresentationType,Items"},
    {"IfcShapeModel", "IfcRepresentation", ""},
    {"IfcShapeRepresentation", "IfcShapeModel", ""},
    {"IfcRepresentationItem", "", ""},
    {"IfcGeometricRepresentationItem", "IfcRepresentationItem", ""},
    {"IfcPoint", "IfcGeometricRepresentationItem", ""},
    {"IfcCartesianPoint", "IfcPoint", "Coordinates"},
    {"IfcDirection", "IfcGeometricRepresentationItem", "DirectionRatios"},
    {"IfcPlacement", "IfcGeometricRepresentationItem", "Location"},
    {"IfcAxis2Placement2D", "IfcPlacement", "RefDirection"},
    {"IfcAxis2Placement3D", "IfcPlacement", "Axis,RefDirection"},
    {"IfcCurve", "IfcGeometricRepresentationItem", ""},
    {"IfcBoundedCurve", "IfcCurve", ""},
    {"IfcPolyline", "IfcBoundedCurve", "Points"},
    {"IfcCartesianPointList", "IfcGeometricRepresentationItem", ""},
    {"IfcCartesianPointList3D", "IfcCartesianPointList", "CoordList"},
    {"IfcTessellatedItem", "IfcGeometricRepresentationItem", ""},
    {"IfcTessellatedFaceSet", "IfcTessellatedItem", "Coordinates"},
    {"IfcTriangulatedFaceSet", "IfcTessellatedFaceSet", "Normals,Closed,CoordIndex,PnIndex"},
    {"IfcSolidModel", "IfcGeometricRepresentationItem", ""},
    {"IfcSweptAreaSolid", "IfcSolidModel", "SweptArea,Position"},
    {"IfcExtrudedAreaSolid", "IfcSweptAreaSolid", "ExtrudedDirection,Depth"},
    {"IfcSweptDiskSolid", "IfcSolidModel", "Directrix,Radius,InnerRadius,StartParam,EndParam"},
    {"IfcManifoldSolidBrep", "IfcSolidModel", "Outer"},
    {"IfcFacetedBrep", "IfcManifoldSolidBrep", ""},
    {"IfcBooleanResult", "IfcGeometricRepresentationItem", "Operator,FirstOperand,SecondOperand"},
    {"IfcBooleanClippingResult", "IfcBooleanResult", ""},
    {"IfcTopologicalRepresentationItem", "IfcRepresentationItem", ""},
    {"IfcConnectedFaceSet", "IfcTopologicalRepresentationItem", "CfsFaces"},
    {"IfcClosedShell", "IfcConnectedFaceSet", ""},
    {"IfcOpenShell", "IfcConnectedFaceSet", ""},
    {"IfcFace", "IfcTopologicalRepresentationItem", "Bounds"},
    {"IfcFaceBound", "IfcTopologicalRepresentationItem", "Bound,Orientation"},
    {"IfcFaceOuterBound", "IfcFaceBound", ""},
    {"IfcLoop", "IfcTopologicalRepresentationItem", ""},
    {"IfcPolyLoop", "IfcLoop", "Polygon"},
    {"IfcProfileDef", "", "ProfileType,ProfileName"},
    {"IfcParameterizedProfileDef", "IfcProfileDef", "Position"},
    {"IfcRectangleProfileDef", "IfcParameterizedProfileDef", "XDim,YDim"},
    {"IfcCircleProfileDef", "IfcParameterizedProfileDef", "Radius"},
    {"IfcArbitraryClosedProfileDef", "IfcProfileDef", "OuterCurve"},
    {"IfcArbitraryProfileDefWithVoids", "IfcArbitraryClosedProfileDef", "InnerCurves"},
    {"IfcStyledItem", "IfcRepresentationItem", "Item,Styles,Name"},
    {"IfcPresentationStyle", "", "Name"},
    {"IfcSurfaceStyle", "IfcPresentationStyle", "Side,Styles"},
    {"IfcPresentationStyleAssignment", "", "Styles"},
    {"IfcPresentationItem", "", ""},
    {"IfcSurfaceStyleShading", "IfcPresentationItem", "SurfaceColour,Transparency"},
    {"IfcSurfaceStyleRendering", "IfcSurfaceStyleShading", "DiffuseColour,TransmissionColour,DiffuseTransmissionColour,ReflectionColour,SpecularColour,SpecularHighlight,ReflectanceMethod"},
    {"IfcColourSpecification", "IfcPresentationItem", "Name"},
    {"IfcColourRgb", "IfcColourSpecification", "Red,Green,Blue"},
};

struct Type {
    std::string name, upper;
    uint32_t super;
    std::vector<std::string> attributes;
};

std::string upper(const std::string& text) {
    std::string result = text;
    for (char& c : result) c = static_cast<char>(std::toupper(static_cast<unsigned char>(c)));
    return result;
}

// Supertypes stand before their subtypes in rows, so each type copies its supertype's finished list.
std::vector<Type> build() {
    std::vector<Type> types;
    std::unordered_map<std::string, uint32_t> byName;
    for (const Row& row : rows) {
        Type type{row.name, upper(row.name), UnknownType, {}};
        if (*row.super) {
            type.super = byName.at(row.super);
            type.attributes = types[type.super].attributes;
        }
        std::string own = row.own;
        for (size_t start = 0; start < own.size();) {
            size_t end = own.find(',', start);
            if (end == std::string::npos) end = own.size();
            type.attributes.push_back(own.substr(start, end - start));
            start = end + 1;
        }
        byName[row.name] = static_cast<uint32_t>(types.size());
        types.push_back(type);
    }
    return types;
}

const std::vector<Type>& table() {
    static const std::vector<Type> types = build();
    return types;
}

}  // namespace

uint32_t typeCount() { return static_cast<uint32_t>(table().size()); }
const std::string& typeName(uint32_t type) { return table()[type].name; }
const std::vector<std::string>& typeAttributes(uint32_t type) { return table()[type].attributes; }

uint32_t findType(const std::string& name) {
    static const std::unordered_map<std::string, uint32_t> byUpper = [] {
        std::unordered_map<std::string, uint32_t> result;
        for (uint32_t i = 0; i < table().size(); i++) result[table()[i].upper] = i;
        return result;
    }();
    auto found = byUpper.find(upper(name));
    return found == byUpper.end() ? UnknownType : found->second;
}

bool isSubtype(uint32_t type, uint32_t ancestor) {
    for (; type != UnknownType; type = table()[type].super)
        if (type == ancestor) return true;
    return false;
}

bool isA(const Entity& entity, const char* name) {
    uint32_t type = findType(name);
    if (type != UnknownType) return isSubtype(entity.type, type);
    return entity.type == UnknownType && upper(entity.fileType) == upper(name);
}

const std::string& entityTypeName(const Entity& entity) {
    return entity.type == UnknownType ? entity.fileType : typeName(entity.type);
}

}  // namespace slopifc
