// Stand-in for the native SlopIfc engine: geometry preparation. It replaces the real engine's
// geometry kernel with plain meshing of extruded rectangle, circle and polyline profiles, faceted
// breps and triangulated face sets, and serves the geometry, report and batch-iterator exports of
// the C ABI in the RenderDescriptor layout of SlopIfc/src/SlopIfc.cs. Openings are not
// subtracted from the elements they void.
#include "model.h"

#include <algorithm>
#include <cmath>
#include <limits>
#include <map>
#include <memory>
#include <unordered_set>

namespace slopifc {
namespace {

// MeshExtractionFlags in GeometryOptions.cs; SubtractOpenings (8) is accepted and not carried out.
enum Flags : uint32_t {
    Building = 1,
    Analytical = 2,
    IncludeVoids = 4,
    CoordinateToOrigin = 16,
    IncludeBounds = 32,
    IncludeNormals = 64,
};

// GeometryDiagnosticMode in SlopIfc.cs.
enum Mode : uint32_t { Off, BestEffort, Strict };

struct CurveQuality {
    uint32_t version, size;
    double chordError, maxAngle;
    uint32_t maxSegments, reserved;
};
static_assert(sizeof(CurveQuality) == 32, "NativeCurveQuality");

// CurveQualityOptions' defaults, used by the exports that take no curve quality.
const CurveQuality defaultQuality{1, sizeof(CurveQuality), 0.1, 0, 4096, 0};

struct BatchOptions {
    uint32_t version, size, mode, reserved;
    uint64_t targetBytes, outputLimitBytes, scratchLimitBytes, contextLimitBytes, cacheLimitBytes, diagnosticCapacity;
};
static_assert(sizeof(BatchOptions) == 64, "NativeBatchOptions");

struct BatchMemory {
    uint32_t version, size;
    uint64_t outputPeak, scratch, scratchPeak, context, contextPeak, cache, pinned, pinnedPeak, control;
};
static_assert(sizeof(BatchMemory) == 80, "NativeBatchMemory");

// FeatureFlags bit 0 says that the geometry and model bounds are filled.
struct RenderDescriptor {
    uint32_t version, size, featureFlags, vertexStride, geometryCount, instanceCount, batchCount, materialCount,
        entityCount, reserved;
    Span geometryVertexOffsets, geometryVertexCounts, geometryIndexOffsets, geometryIndexCounts, geometryBounds,
        geometryItemIds, instanceGeometries, instanceMaterials, instanceEntities, instanceMatrices, instanceFlags,
        batchGeometries, batchMaterials, batchInstanceOffsets, batchInstanceCounts, batchFlags, materialRgba,
        materialNameData, materialNameOffsets, entityIds, entityTypes, modelOrigin, worldFromModel, modelBounds,
        vertexChunks, indexChunks, geometryVertexChunks, geometryIndexChunks;
};
static_assert(sizeof(RenderDescriptor) == 488, "RenderDescriptor");

constexpr double infinity = std::numeric_limits<double>::infinity();
constexpr double pi = 3.14159265358979323846;

struct V3 {
    double x, y, z;
};

V3 operator+(V3 a, V3 b) { return {a.x + b.x, a.y + b.y, a.z + b.z}; }
V3 operator-(V3 a, V3 b) { return {a.x - b.x, a.y - b.y, a.z - b.z}; }
V3 operator*(V3 a, double s) { return {a.x * s, a.y * s, a.z * s}; }
double dot(V3 a, V3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
V3 cross(V3 a, V3 b) { return {a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x}; }

// A column-major affine 4x4 matrix, lengths in metres.
struct Matrix {
    double m[16] = {1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1};

    V3 point(V3 p) const {
        return {m[0] * p.x + m[4] * p.y + m[8] * p.z + m[12], m[1] * p.x + m[5] * p.y + m[9] * p.z + m[13],
                m[2] * p.x + m[6] * p.y + m[10] * p.z + m[14]};
    }
};

Matrix operator*(const Matrix& a, const Matrix& b) {
    Matrix r;
    for (int column = 0; column < 4; column++)
        for (int row = 0; row < 4; row++) {
            r.m[column * 4 + row] = 0;
            for (int k = 0; k < 4; k++) r.m[column * 4 + row] += a.m[k * 4 + row] * b.m[column * 4 + k];
        }
    return r;
}

// Why one representation item or placement cannot be meshed; it becomes a diagnostic record.
struct Invalid {
    std::string reason;
};

double number(const Value& value) {
    if (value.kind == Kind::Real) return value.real;
    if (value.kind == Kind::Integer) return static_cast<double>(value.integer);
    if (value.kind == Kind::TypedWrapper && !value.children.empty()) return number(value.children[0]);
    throw Invalid{"a number is missing"};
}

// Exact type, so that subtypes the stand-in does not mesh (a profile with voids, say) are refused.
bool is(const Entity& entity, const char* type) { return entityTypeName(entity) == type; }

// Reads geometric entities of one model, scaling lengths by the model's length unit to metres.
struct Reader {
    const Model& model;
    double unit;

    const Entity& get(const Value& value, const char* type) const {
        const Entity* entity = value.kind == Kind::Reference ? model.find(value.reference) : nullptr;
        if (!entity || !isA(*entity, type)) throw Invalid{std::string("missing ") + type};
        return *entity;
    }

    V3 coordinates(const Value& list) const {
        const auto& c = list.children;
        if (c.size() < 2) throw Invalid{"a point needs two coordinates"};
        return V3{number(c[0]), number(c[1]), c.size() > 2 ? number(c[2]) : 0} * unit;
    }

    V3 point(const Value& value) const { return coordinates(attribute(get(value, "IfcCartesianPoint"), 0)); }

    V3 direction(const Value& value, V3 fallback) const {
        if (value.kind == Kind::Omitted) return fallback;
        const auto& c = attribute(get(value, "IfcDirection"), 0).children;
        if (c.size() < 2) throw Invalid{"a direction needs two ratios"};
        V3 d{number(c[0]), number(c[1]), c.size() > 2 ? number(c[2]) : 0};
        double length = std::sqrt(dot(d, d));
        if (length == 0) throw Invalid{"zero direction"};
        return d * (1 / length);
    }

    // IfcAxis2Placement3D or IfcAxis2Placement2D; an omitted placement is the identity.
    Matrix placement(const Value& value) const {
        Matrix r;
        if (value.kind == Kind::Omitted) return r;
        const Entity& axis = get(value, "IfcPlacement");
        V3 z{0, 0, 1}, x{1, 0, 0};
        if (is(axis, "IfcAxis2Placement3D")) {
            z = direction(attribute(axis, 1), z);
            x = direction(attribute(axis, 2), x);
        } else if (is(axis, "IfcAxis2Placement2D")) {
            x = direction(attribute(axis, 1), x);
        } else {
            throw Invalid{"unsupported placement " + entityTypeName(axis)};
        }
        x = x - z * dot(x, z);
        if (dot(x, x) == 0) throw Invalid{"placement axes are parallel"};
        x = x * (1 / std::sqrt(dot(x, x)));
        V3 columns[4] = {x, cross(z, x), z, point(attribute(axis, 0))};
        for (int c = 0; c < 4; c++) {
            r.m[c * 4] = columns[c].x;
            r.m[c * 4 + 1] = columns[c].y;
            r.m[c * 4 + 2] = columns[c].z;
        }
        return r;
    }

    // The IfcLocalPlacement chain, outermost placement first.
    Matrix objectPlacement(const Value& value) const {
        if (value.kind == Kind::Omitted) return {};
        const Entity& local = get(value, "IfcObjectPlacement");
        if (!is(local, "IfcLocalPlacement")) throw Invalid{"unsupported placement " + entityTypeName(local)};
        return objectPlacement(attribute(local, 0)) * placement(attribute(local, 1));
    }
};

struct Mesh {
    std::vector<float> vertices;    // 3 floats a vertex, or 6 with the normal; item coordinates in metres
    std::vector<uint32_t> indices;  // triangles, counted from the mesh's first vertex
};

// Adds a planar polygon with its own vertices and normal, triangulated by ear clipping. The winding
// gives the normal; a polygon without area adds nothing.
void addPolygon(Mesh& mesh, const std::vector<V3>& points, uint32_t stride) {
    V3 n{0, 0, 0};
    for (size_t i = 0; i < points.size(); i++) n = n + cross(points[i], points[(i + 1) % points.size()]);
    double length = std::sqrt(dot(n, n));
    if (points.size() < 3 || length == 0) return;
    n = n * (1 / length);
    auto base = static_cast<uint32_t>(mesh.vertices.size() / stride);
    for (V3 p : points) {
        double values[6] = {p.x, p.y, p.z, n.x, n.y, n.z};
        mesh.vertices.insert(mesh.vertices.end(), values, values + stride);
    }
    auto area = [&](uint32_t a, uint32_t b, uint32_t c) {
        return dot(cross(points[b] - points[a], points[c] - points[a]), n);
    };
    std::vector<uint32_t> left(points.size());
    for (uint32_t i = 0; i < left.size(); i++) left[i] = i;
    while (left.size() > 2) {
        size_t count = left.size(), ear = 0;
        uint32_t a = 0, b = 0, c = 0;
        for (; ear < count; ear++) {
            a = left[(ear + count - 1) % count], b = left[ear], c = left[(ear + 1) % count];
            bool convex = area(a, b, c) > 0;
            for (size_t k = 0; convex && k < count; k++) {
                uint32_t p = left[k];
                convex = p == a || p == b || p == c || area(a, b, p) < 0 || area(b, c, p) < 0 || area(c, a, p) < 0;
            }
            if (convex || count == 3) break;
        }
        if (ear == count) throw Invalid{"a face cannot be triangulated"};
        mesh.indices.insert(mesh.indices.end(), {base + a, base + b, base + c});
        left.erase(left.begin() + static_cast<std::ptrdiff_t>(ear));
    }
}

// Enough segments to keep each chord within the chord error and each step within the maximum
// angle, capped by the maximum segment count, at least 3.
uint32_t segments(double radius, const CurveQuality& quality) {
    if (!(radius > 0)) throw Invalid{"the radius must be positive"};
    double n = pi / std::acos(std::max(-1.0, 1 - quality.chordError / radius));
    if (quality.maxAngle > 0) n = std::max(n, 2 * pi / quality.maxAngle);
    return static_cast<uint32_t>(std::max(3.0, std::min(std::ceil(n), static_cast<double>(quality.maxSegments))));
}

std::vector<V3> profile(const Reader& r, const Entity& profile, const CurveQuality& quality) {
    std::vector<V3> points;
    if (is(profile, "IfcRectangleProfileDef")) {
        double x = number(attribute(profile, 3)) * r.unit / 2, y = number(attribute(profile, 4)) * r.unit / 2;
        points = {{-x, -y, 0}, {x, -y, 0}, {x, y, 0}, {-x, y, 0}};
    } else if (is(profile, "IfcCircleProfileDef")) {
        double radius = number(attribute(profile, 3)) * r.unit;
        uint32_t n = segments(radius, quality);
        for (uint32_t i = 0; i < n; i++)
            points.push_back({radius * std::cos(2 * pi * i / n), radius * std::sin(2 * pi * i / n), 0});
    } else if (is(profile, "IfcArbitraryClosedProfileDef")) {
        const Entity& curve = r.get(attribute(profile, 2), "IfcCurve");
        if (!is(curve, "IfcPolyline")) throw Invalid{"unsupported profile curve " + entityTypeName(curve)};
        for (const Value& point : attribute(curve, 0).children) points.push_back(r.point(point));
        if (points.size() > 1 && points.front().x == points.back().x && points.front().y == points.back().y) points.pop_back();
        return points;
    } else {
        throw Invalid{"unsupported profile " + entityTypeName(profile)};
    }
    Matrix position = r.placement(attribute(profile, 2));
    for (V3& p : points) p = position.point(p);
    return points;
}

// Caps and side faces wound so that their normals point outward.
Mesh extrusion(const Reader& r, const Entity& solid, const CurveQuality& quality, uint32_t stride) {
    std::vector<V3> outline = profile(r, r.get(attribute(solid, 0), "IfcProfileDef"), quality);
    V3 d = r.direction(attribute(solid, 2), {0, 0, 1}) * (number(attribute(solid, 3)) * r.unit);
    if (d.z == 0) throw Invalid{"the extrusion direction lies in the profile plane"};
    double area = 0;
    for (size_t i = 0; i < outline.size(); i++) {
        V3 p = outline[i], q = outline[(i + 1) % outline.size()];
        area += p.x * q.y - q.x * p.y;
    }
    if ((area < 0) != (d.z < 0)) std::reverse(outline.begin(), outline.end());
    Matrix position = r.placement(attribute(solid, 1));
    std::vector<V3> bottom, top;
    for (V3 p : outline) {
        bottom.push_back(position.point(p));
        top.push_back(position.point(p + d));
    }
    Mesh mesh;
    addPolygon(mesh, top, stride);
    for (size_t i = 0; i < outline.size(); i++) {
        size_t j = (i + 1) % outline.size();
        addPolygon(mesh, {bottom[i], bottom[j], top[j], top[i]}, stride);
    }
    std::reverse(bottom.begin(), bottom.end());
    addPolygon(mesh, bottom, stride);
    return mesh;
}

Mesh brep(const Reader& r, const Entity& solid, uint32_t stride) {
    Mesh mesh;
    for (const Value& face : attribute(r.get(attribute(solid, 0), "IfcConnectedFaceSet"), 0).children) {
        const auto& bounds = attribute(r.get(face, "IfcFace"), 0).children;
        if (bounds.size() != 1) throw Invalid{"faces with inner bounds are not supported"};
        const Entity& bound = r.get(bounds[0], "IfcFaceBound");
        const Entity& loop = r.get(attribute(bound, 0), "IfcLoop");
        if (!is(loop, "IfcPolyLoop")) throw Invalid{"unsupported loop " + entityTypeName(loop)};
        std::vector<V3> points;
        for (const Value& point : attribute(loop, 0).children) points.push_back(r.point(point));
        if (attribute(bound, 1).text == "F") std::reverse(points.begin(), points.end());
        addPolygon(mesh, points, stride);
    }
    return mesh;
}

Mesh triangles(const Reader& r, const Entity& set, uint32_t stride) {
    std::vector<V3> coordinates;
    for (const Value& c : attribute(r.get(attribute(set, 0), "IfcCartesianPointList3D"), 0).children)
        coordinates.push_back(r.coordinates(c));
    const auto& pnIndex = attribute(set, 4).children;
    auto corner = [&](const Value& index) {
        auto i = static_cast<int64_t>(number(index)) - 1;
        if (!pnIndex.empty()) i = i >= 0 && i < static_cast<int64_t>(pnIndex.size()) ? static_cast<int64_t>(number(pnIndex[i])) - 1 : -1;
        if (i < 0 || i >= static_cast<int64_t>(coordinates.size())) throw Invalid{"a triangle index is out of range"};
        return coordinates[i];
    };
    Mesh mesh;
    for (const Value& t : attribute(set, 3).children) {
        if (t.children.size() != 3) throw Invalid{"a triangle needs three indices"};
        addPolygon(mesh, {corner(t.children[0]), corner(t.children[1]), corner(t.children[2])}, stride);
    }
    return mesh;
}

Mesh mesh(const Reader& r, const Entity& item, const CurveQuality& quality, uint32_t stride) {
    Mesh result;
    if (is(item, "IfcExtrudedAreaSolid")) result = extrusion(r, item, quality, stride);
    else if (is(item, "IfcFacetedBrep")) result = brep(r, item, stride);
    else if (is(item, "IfcTriangulatedFaceSet")) result = triangles(r, item, stride);
    else throw Invalid{"unsupported item " + entityTypeName(item)};
    if (result.indices.empty()) throw Invalid{"empty geometry"};
    return result;
}

// A length unit in metres: an IfcSIUnit with its prefix, or an IfcConversionBasedUnit's factor
// (an IfcMeasureWithUnit) times its own unit.
double metres(const Model& model, const Entity& unit) {
    static const std::map<std::string, double> prefixes = {
        {"EXA", 1e18}, {"PETA", 1e15}, {"TERA", 1e12}, {"GIGA", 1e9}, {"MEGA", 1e6}, {"KILO", 1e3},
        {"HECTO", 1e2}, {"DECA", 1e1}, {"DECI", 1e-1}, {"CENTI", 1e-2}, {"MILLI", 1e-3}, {"MICRO", 1e-6},
        {"NANO", 1e-9}, {"PICO", 1e-12}, {"FEMTO", 1e-15}, {"ATTO", 1e-18}};
    if (isA(unit, "IfcSIUnit")) {
        auto prefix = prefixes.find(attribute(unit, 2).text);
        return prefix == prefixes.end() ? 1 : prefix->second;
    }
    const Entity* factor = model.find(attribute(unit, 3).reference);
    const Entity* base = factor ? model.find(attribute(*factor, 1).reference) : nullptr;
    if (!base || !isA(*factor, "IfcMeasureWithUnit") || !isA(*base, "IfcNamedUnit")) return 1;
    return number(attribute(*factor, 0)) * metres(model, *base);
}

// The first IfcUnitAssignment's length unit in metres; 1 without one or when its factor is unreadable.
double lengthUnit(const Model& model) {
    for (const Entity& assignment : model.entities) {
        if (!isA(assignment, "IfcUnitAssignment")) continue;
        for (const Value& value : attribute(assignment, 0).children) {
            const Entity* unit = model.find(value.reference);
            if (!unit || !isA(*unit, "IfcNamedUnit") || attribute(*unit, 1).text != "LENGTHUNIT") continue;
            try {
                return metres(model, *unit);
            } catch (const Invalid&) {
                return 1;
            }
        }
        break;
    }
    return 1;
}

// The IfcSurfaceStyle of each styled item id, given directly or through an
// IfcPresentationStyleAssignment.
std::unordered_map<uint64_t, const Entity*> surfaceStyles(const Model& model) {
    std::unordered_map<uint64_t, const Entity*> styles;
    for (const Entity& styled : model.entities) {
        if (!isA(styled, "IfcStyledItem")) continue;
        for (const Value& style : attribute(styled, 1).children) {
            const Entity* s = model.find(style.reference);
            bool assignment = s && isA(*s, "IfcPresentationStyleAssignment");
            for (const Value& inner : assignment ? attribute(*s, 0).children : std::vector<Value>{style}) {
                const Entity* surface = model.find(inner.reference);
                if (surface && isA(*surface, "IfcSurfaceStyle")) styles.emplace(attribute(styled, 0).reference, surface);
            }
        }
    }
    return styles;
}

struct Material {
    std::string name;
    float rgba[4];
    bool hidden;  // fully transparent
};

// The colour and opacity (1 - transparency) of the style's first shading, or the default material.
Material material(const Model& model, const Entity* style) {
    Material result{"Default", {0.8f, 0.8f, 0.8f, 1}, false};
    if (!style) return result;
    result.name = attribute(*style, 0).text;
    for (const Value& item : attribute(*style, 2).children) {
        const Entity* shading = model.find(item.reference);
        if (!shading || !isA(*shading, "IfcSurfaceStyleShading")) continue;
        const Entity* colour = model.find(attribute(*shading, 0).reference);
        if (colour && isA(*colour, "IfcColourRgb"))
            for (int c = 0; c < 3; c++) result.rgba[c] = static_cast<float>(number(attribute(*colour, c + 1)));
        double transparency = attribute(*shading, 1).kind == Kind::Omitted ? 0 : number(attribute(*shading, 1));
        result.rgba[3] = static_cast<float>(1 - transparency);
        result.hidden = transparency >= 1;
        break;
    }
    return result;
}

struct Record {
    uint64_t product, item;
    std::string reason;
};

// GeometryDiagnosticReport in GeometryDiagnostics.cs. Every failed item is counted by reason;
// records are kept up to the capacity, and none in mode off.
struct Diagnostics {
    uint32_t mode = Off;
    uint64_t capacity = 0, observed = 0;
    std::string failure;
    std::vector<Record> records;
    std::map<std::string, uint64_t> counts;

    void add(uint64_t product, uint64_t item, const std::string& reason) {
        observed++;
        counts[reason]++;
        if (mode != Off && records.size() < capacity) records.push_back({product, item, reason});
    }

    std::string json() const {
        static const char* modes[] = {"off", "best_effort", "strict"};
        std::string out = std::string("{\"version\":1,\"mode\":\"") + modes[mode] + "\",\"failure\":" +
                          (failure.empty() ? "null" : quote(failure)) + ",\"observed_count\":" + std::to_string(observed) +
                          ",\"stored_count\":" + std::to_string(records.size()) +
                          ",\"truncated\":" + (mode != Off && records.size() < observed ? "true" : "false") + ",\"counts\":{";
        for (const auto& count : counts)
            out += (out.back() == '{' ? "" : ",") + quote(count.first) + ":" + std::to_string(count.second);
        out += "},\"records\":[";
        for (const Record& record : records)
            out += (out.back() == '[' ? "{\"product_id\":\"" : ",{\"product_id\":\"") + std::to_string(record.product) +
                   "\",\"item_id\":\"" + std::to_string(record.item) + "\",\"reason\":" + quote(record.reason) + "}";
        return out + "]}";
    }
};

struct PreparedGeometry {
    uint64_t item;
    Mesh mesh;
    uint32_t material;
    float bounds[6];                  // item coordinates in metres: minimum then maximum corner
    std::vector<uint32_t> instances;  // in product order
};

struct Instance {
    uint32_t geometry, entity;
    Matrix world;  // the product's placement in the model's original coordinates, metres
};

// A whole preparation; descriptors are built from all of it or, for batches, from part of it.
struct Prepared {
    uint32_t flags = 0, stride = 3;
    std::vector<PreparedGeometry> geometries;  // one per representation item, in first-use order
    std::vector<Instance> instances;
    std::vector<Material> materials;
    std::vector<const Entity*> entities;  // products with at least one instance, in file order
    V3 origin{0, 0, 0};                   // subtracted from every placement
};

void extend(double box[6], const float bounds[6], const Matrix& m) {
    for (int corner = 0; corner < 8; corner++) {
        V3 p = m.point({bounds[corner & 1 ? 3 : 0], bounds[corner & 2 ? 4 : 1], bounds[corner & 4 ? 5 : 2]});
        double c[3] = {p.x, p.y, p.z};
        for (int k = 0; k < 3; k++) {
            box[k] = std::min(box[k], c[k]);
            box[k + 3] = std::max(box[k + 3], c[k]);
        }
    }
}

bool wanted(const Entity& entity, uint32_t flags) {
    if (!isA(entity, "IfcProduct")) return false;
    if (isA(entity, "IfcStructuralItem")) return flags & Analytical;
    if (isA(entity, "IfcOpeningElement")) return flags & IncludeVoids;
    return flags & Building;
}

// The items of the product's body shape representations (those named 'Body' or not named).
std::vector<uint64_t> bodyItems(const Model& model, const Entity& product) {
    std::vector<uint64_t> items;
    const Entity* shape = model.find(attribute(product, 6).reference);
    if (!shape) return items;
    for (const Value& value : attribute(*shape, 2).children) {
        const Entity* representation = model.find(value.reference);
        if (!representation || !isA(*representation, "IfcShapeRepresentation")) continue;
        const Value& identifier = attribute(*representation, 1);
        if (identifier.kind == Kind::String && identifier.text != "Body") continue;
        for (const Value& item : attribute(*representation, 3).children) items.push_back(item.reference);
    }
    return items;
}

// What to prepare: the flags, the curve quality and, when selected, exactly the listed products.
struct Request {
    uint32_t flags = 0;
    CurveQuality quality = defaultQuality;
    bool selected = false;
    std::unordered_set<uint64_t> ids;
};

uint32_t makeRequest(Request& out, uint32_t flags, uint32_t selected, const uint64_t* ids, uint64_t count,
                     const CurveQuality* quality) {
    if (count && !ids) return fail(InvalidArgument, "ids are null");
    if (!quality || quality->version != 1 || quality->size != sizeof(CurveQuality))
        return fail(InvalidArgument, "incompatible curve quality descriptor");
    if (!(quality->chordError > 0) || quality->maxSegments < 3)
        return fail(InvalidArgument, "curve quality needs a positive chord error and at least 3 segments");
    out = {flags, *quality, selected != 0, std::unordered_set<uint64_t>(ids, ids + count)};
    return Ok;
}

// Meshes every wanted product (or the selected ones). A failed item is recorded and skipped, or in
// strict mode ends the preparation with GeometryFailed; a requested cancellation ends it with
// Cancelled.
uint32_t prepare(const Model& model, const Request& request, const Cancellation* token, Prepared& out,
                 Diagnostics& diagnostics) {
    uint32_t flags = out.flags = request.flags;
    out.stride = flags & IncludeNormals ? 6 : 3;
    Reader reader{model, lengthUnit(model)};
    auto styles = surfaceStyles(model);
    std::unordered_map<uint64_t, int64_t> items;  // item id -> geometry index, or -1 when it failed
    std::unordered_map<uint64_t, std::string> reasons;
    std::unordered_map<uint64_t, uint32_t> materials;  // surface style id, 0 for the default -> index
    auto failed = [&](const Entity& product, uint64_t item, const std::string& reason) -> uint32_t {
        diagnostics.add(product.id, item, reason);
        if (diagnostics.mode != Strict) return Ok;
        diagnostics.failure = "geometry of #" + std::to_string(product.id) + " failed at item #" + std::to_string(item) + ": " + reason;
        return fail(GeometryFailed, diagnostics.failure);
    };
    for (const Entity& product : model.entities) {
        if (token && token->requested) {
            diagnostics.failure = "cancelled";
            return fail(Cancelled, "geometry preparation was cancelled");
        }
        if (!wanted(product, flags) || (request.selected && !request.ids.count(product.id))) continue;
        std::string placementFailure;
        Matrix world;
        try {
            world = reader.objectPlacement(attribute(product, 5));
        } catch (const Invalid& invalid) {
            placementFailure = invalid.reason;
        }
        for (uint64_t id : bodyItems(model, product)) {
            if (!placementFailure.empty()) {
                if (uint32_t status = failed(product, id, placementFailure)) return status;
                continue;
            }
            auto found = items.find(id);
            if (found == items.end()) {
                try {
                    const Entity* item = model.find(id);
                    if (!item) throw Invalid{"missing item"};
                    PreparedGeometry geometry{id, mesh(reader, *item, request.quality, out.stride), 0, {}, {}};
                    auto style = styles.find(id);
                    const Entity* surface = style == styles.end() ? nullptr : style->second;
                    auto index = materials.find(surface ? surface->id : 0);
                    if (index == materials.end()) {
                        out.materials.push_back(material(model, surface));
                        index = materials.emplace(surface ? surface->id : 0, out.materials.size() - 1).first;
                    }
                    geometry.material = index->second;
                    for (int k = 0; k < 3; k++) {
                        geometry.bounds[k] = INFINITY;
                        geometry.bounds[k + 3] = -INFINITY;
                    }
                    for (size_t v = 0; v < geometry.mesh.vertices.size(); v += out.stride)
                        for (int k = 0; k < 3; k++) {
                            geometry.bounds[k] = std::min(geometry.bounds[k], geometry.mesh.vertices[v + k]);
                            geometry.bounds[k + 3] = std::max(geometry.bounds[k + 3], geometry.mesh.vertices[v + k]);
                        }
                    found = items.emplace(id, out.geometries.size()).first;
                    out.geometries.push_back(std::move(geometry));
                } catch (const Invalid& invalid) {
                    found = items.emplace(id, -1).first;
                    reasons[id] = invalid.reason;
                }
            }
            if (found->second < 0) {
                if (uint32_t status = failed(product, id, reasons[id])) return status;
                continue;
            }
            if (out.entities.empty() || out.entities.back() != &product) out.entities.push_back(&product);
            out.geometries[found->second].instances.push_back(static_cast<uint32_t>(out.instances.size()));
            out.instances.push_back({static_cast<uint32_t>(found->second), static_cast<uint32_t>(out.entities.size() - 1), world});
        }
    }
    // CoordinateToOrigin moves the lower corner of the placed model, rounded down to whole metres,
    // to the origin.
    if (flags & CoordinateToOrigin && !out.instances.empty()) {
        double box[6] = {infinity, infinity, infinity, -infinity, -infinity, -infinity};
        for (const Instance& instance : out.instances) extend(box, out.geometries[instance.geometry].bounds, instance.world);
        out.origin = {std::floor(box[0]), std::floor(box[1]), std::floor(box[2])};
    }
    return Ok;
}

struct Pinned {
    uint64_t bytes = 0, peak = 0;
};

// A prepared geometry or one batch: owns every array that its descriptor points to. All vertices
// sit in one vertex chunk and all indices in one index chunk.
struct Geometry {
    RenderDescriptor descriptor{};
    std::vector<uint32_t> vertexOffsets, vertexCounts, indexOffsets, indexCounts, chunkIndices, indices,
        instanceGeometries, instanceMaterials, instanceEntities, batchGeometries, batchMaterials, batchOffsets,
        batchCounts, nameOffsets{0};
    std::vector<float> vertices, geometryBounds, instanceMatrices, rgba, modelBounds;
    std::vector<uint64_t> itemIds, entityIds;
    std::vector<uint8_t> instanceFlags, batchFlags;
    std::vector<uint16_t> entityTypes;
    std::vector<double> origin, worldFromModel;
    std::vector<Span> vertexChunks, indexChunks;
    std::string nameData;
    std::shared_ptr<Pinned> pinned;  // a batch's count of bytes handed out by its iterator
    uint64_t pinnedBytes = 0;

    template <typename... T>
    static void measure(uint64_t& data, uint64_t& allocated, const T&... arrays) {
        data = (0 + ... + (arrays.size() * sizeof(typename T::value_type)));
        allocated = (sizeof(Geometry) + ... + (arrays.capacity() * sizeof(typename T::value_type)));
    }

    void memory(uint64_t& data, uint64_t& allocated) const {
        measure(data, allocated, vertexOffsets, vertexCounts, indexOffsets, indexCounts, chunkIndices, indices,
                instanceGeometries, instanceMaterials, instanceEntities, batchGeometries, batchMaterials, batchOffsets,
                batchCounts, nameOffsets, vertices, geometryBounds, instanceMatrices, rgba, modelBounds, itemIds, entityIds,
                instanceFlags, batchFlags, entityTypes, origin, worldFromModel, vertexChunks, indexChunks, nameData);
    }
};

// Builds the descriptor of the given geometries with their instances (one draw batch each) and the
// materials and entities they use, renumbered in their prepared order.
std::unique_ptr<Geometry> build(const Prepared& p, const std::vector<uint32_t>& geometries) {
    auto o = std::make_unique<Geometry>();
    std::vector<int64_t> materials(p.materials.size(), -1), entities(p.entities.size(), -1);
    for (uint32_t g : geometries) {
        materials[p.geometries[g].material] = 0;
        for (uint32_t i : p.geometries[g].instances) entities[p.instances[i].entity] = 0;
    }
    for (size_t m = 0; m < materials.size(); m++) {
        if (materials[m] < 0) continue;
        materials[m] = static_cast<int64_t>(o->nameOffsets.size() - 1);
        o->rgba.insert(o->rgba.end(), p.materials[m].rgba, p.materials[m].rgba + 4);
        o->nameData += p.materials[m].name;
        o->nameOffsets.push_back(static_cast<uint32_t>(o->nameData.size()));
    }
    for (size_t e = 0; e < entities.size(); e++) {
        if (entities[e] < 0) continue;
        entities[e] = static_cast<int64_t>(o->entityIds.size());
        o->entityIds.push_back(p.entities[e]->id);
        o->entityTypes.push_back(static_cast<uint16_t>(p.entities[e]->type));
    }
    double box[6] = {infinity, infinity, infinity, -infinity, -infinity, -infinity};
    for (uint32_t g : geometries) {
        const PreparedGeometry& geometry = p.geometries[g];
        auto index = static_cast<uint32_t>(o->vertexCounts.size()), base = static_cast<uint32_t>(o->vertices.size() / p.stride);
        auto material = static_cast<uint32_t>(materials[geometry.material]);
        uint8_t flags = p.materials[geometry.material].hidden ? 8 : 0;
        o->vertexOffsets.push_back(base);
        o->vertexCounts.push_back(static_cast<uint32_t>(geometry.mesh.vertices.size() / p.stride));
        o->indexOffsets.push_back(static_cast<uint32_t>(o->indices.size()));
        o->indexCounts.push_back(static_cast<uint32_t>(geometry.mesh.indices.size()));
        o->chunkIndices.push_back(0);
        o->itemIds.push_back(geometry.item);
        o->vertices.insert(o->vertices.end(), geometry.mesh.vertices.begin(), geometry.mesh.vertices.end());
        for (uint32_t i : geometry.mesh.indices) o->indices.push_back(base + i);
        if (p.flags & IncludeBounds) o->geometryBounds.insert(o->geometryBounds.end(), geometry.bounds, geometry.bounds + 6);
        o->batchGeometries.push_back(index);
        o->batchMaterials.push_back(material);
        o->batchOffsets.push_back(static_cast<uint32_t>(o->instanceGeometries.size()));
        o->batchCounts.push_back(static_cast<uint32_t>(geometry.instances.size()));
        o->batchFlags.push_back(flags);
        for (uint32_t i : geometry.instances) {
            Matrix placed = p.instances[i].world;
            placed.m[12] -= p.origin.x;
            placed.m[13] -= p.origin.y;
            placed.m[14] -= p.origin.z;
            extend(box, geometry.bounds, placed);
            o->instanceGeometries.push_back(index);
            o->instanceMaterials.push_back(material);
            o->instanceEntities.push_back(static_cast<uint32_t>(entities[p.instances[i].entity]));
            o->instanceMatrices.insert(o->instanceMatrices.end(), placed.m, placed.m + 16);
            o->instanceFlags.push_back(flags);
        }
    }
    Matrix world;
    world.m[12] = p.origin.x;
    world.m[13] = p.origin.y;
    world.m[14] = p.origin.z;
    o->origin = {p.origin.x, p.origin.y, p.origin.z};
    o->worldFromModel.assign(world.m, world.m + 16);
    if (p.flags & IncludeBounds) o->modelBounds.assign(box, box + 6);
    if (p.flags & IncludeBounds && o->instanceFlags.empty()) o->modelBounds.assign(6, 0);
    if (!o->vertices.empty()) {
        o->vertexChunks = {span(o->vertices)};
        o->indexChunks = {span(o->indices)};
    }
    o->descriptor = {1, sizeof(RenderDescriptor), p.flags & IncludeBounds ? 1u : 0u, p.stride,
                     static_cast<uint32_t>(o->vertexCounts.size()), static_cast<uint32_t>(o->instanceFlags.size()),
                     static_cast<uint32_t>(o->batchFlags.size()), static_cast<uint32_t>(o->nameOffsets.size() - 1),
                     static_cast<uint32_t>(o->entityIds.size()), 0, span(o->vertexOffsets), span(o->vertexCounts),
                     span(o->indexOffsets), span(o->indexCounts), span(o->geometryBounds), span(o->itemIds),
                     span(o->instanceGeometries), span(o->instanceMaterials), span(o->instanceEntities),
                     span(o->instanceMatrices), span(o->instanceFlags), span(o->batchGeometries), span(o->batchMaterials),
                     span(o->batchOffsets), span(o->batchCounts), span(o->batchFlags), span(o->rgba), span(o->nameData),
                     span(o->nameOffsets), span(o->entityIds), span(o->entityTypes), span(o->origin),
                     span(o->worldFromModel), span(o->modelBounds), span(o->vertexChunks), span(o->indexChunks),
                     span(o->chunkIndices), span(o->chunkIndices)};
    return o;
}

uint32_t run(const Model* model, uint32_t flags, uint32_t mode, uint64_t capacity, uint32_t selected, const uint64_t* ids,
             uint64_t count, const Cancellation* token, const CurveQuality* quality, Geometry** geometry, Report** report) {
    if (!model || !geometry) return fail(InvalidArgument, "model or output is null");
    *geometry = nullptr;
    if (report) *report = nullptr;
    if (mode > Strict) return fail(InvalidArgument, "unknown diagnostic mode " + std::to_string(mode));
    Request asked;
    if (uint32_t status = makeRequest(asked, flags, selected, ids, count, quality)) return status;
    Prepared prepared;
    Diagnostics diagnostics;
    diagnostics.mode = mode;
    diagnostics.capacity = capacity;
    uint32_t status = prepare(*model, asked, token, prepared, diagnostics);
    if (report) *report = new Report{diagnostics.json()};
    if (status) return status;
    std::vector<uint32_t> all(prepared.geometries.size());
    for (uint32_t g = 0; g < all.size(); g++) all[g] = g;
    *geometry = build(prepared, all).release();
    return Ok;
}

// Prepares the whole selection on the first Next, then hands it out geometry by geometry in
// batches of about TargetBytes, each at least one geometry.
struct Iterator {
    const Model* model = nullptr;
    Request request;
    uint64_t targetBytes = 0;
    Cancellation cancellation;
    Diagnostics diagnostics;
    Prepared prepared;
    bool started = false;
    uint32_t status = Ok;
    size_t next = 0;
    BatchMemory memory{1, sizeof(BatchMemory), 0, 0, 0, 0, 0, 0, 0, 0, 0};
    std::shared_ptr<Pinned> pinned = std::make_shared<Pinned>();
};

// A geometry's share of a batch: its vertex, index and instance-matrix floats.
uint64_t bytes(const PreparedGeometry& g) {
    return (g.mesh.vertices.size() + g.mesh.indices.size() + 16 * g.instances.size()) * 4;
}

uint32_t createIterator(const Model* model, uint32_t flags, uint32_t selected, const uint64_t* ids, uint64_t count,
                        const BatchOptions* options, const CurveQuality* quality, Iterator** out) {
    if (!model || !options || !out) return fail(InvalidArgument, "model, options or output is null");
    *out = nullptr;
    if (options->version != 1 || options->size != sizeof(BatchOptions))
        return fail(InvalidArgument, "incompatible batch options descriptor");
    if (options->mode != BestEffort && options->mode != Strict)
        return fail(InvalidArgument, "batch mode must be best effort (1) or strict (2)");
    auto iterator = std::make_unique<Iterator>();
    if (uint32_t status = makeRequest(iterator->request, flags, selected, ids, count, quality)) return status;
    iterator->model = model;
    iterator->targetBytes = options->targetBytes;
    iterator->diagnostics.mode = options->mode;
    iterator->diagnostics.capacity = options->diagnosticCapacity;
    iterator->memory.control = sizeof(Iterator);
    *out = iterator.release();
    return Ok;
}

}  // namespace
}  // namespace slopifc

using namespace slopifc;

SLOPIFC_EXPORT uint32_t slopifc_native_geometry_prepare(const Model* model, uint32_t flags, const Cancellation* token,
                                                        Geometry** geometry) {
    return run(model, flags, Off, 0, 0, nullptr, 0, token, &defaultQuality, geometry, nullptr);
}

SLOPIFC_EXPORT uint32_t slopifc_native_geometry_prepare_selected(const Model* model, uint32_t flags, const uint64_t* ids,
                                                                 uint64_t count, const Cancellation* token, Geometry** geometry) {
    return run(model, flags, Off, 0, 1, ids, count, token, &defaultQuality, geometry, nullptr);
}

SLOPIFC_EXPORT uint32_t slopifc_native_geometry_prepare_reported(const Model* model, uint32_t flags, uint32_t mode,
                                                                 uint64_t capacity, uint32_t selected, const uint64_t* ids,
                                                                 uint64_t count, const Cancellation* token,
                                                                 Geometry** geometry, Report** report) {
    if (!report) return fail(InvalidArgument, "report output is null");
    return run(model, flags, mode, capacity, selected, ids, count, token, &defaultQuality, geometry, report);
}

SLOPIFC_EXPORT uint32_t slopifc_native_geometry_prepare_quality(const Model* model, uint32_t flags, uint32_t mode,
                                                                uint64_t capacity, uint32_t selected, const uint64_t* ids,
                                                                uint64_t count, const Cancellation* token,
                                                                const CurveQuality* quality, Geometry** geometry,
                                                                Report** report) {
    if (!report) return fail(InvalidArgument, "report output is null");
    return run(model, flags, mode, capacity, selected, ids, count, token, quality, geometry, report);
}

SLOPIFC_EXPORT const RenderDescriptor* slopifc_geometry_descriptor(const Geometry* geometry) {
    return geometry ? &geometry->descriptor : nullptr;
}

SLOPIFC_EXPORT void slopifc_geometry_close(Geometry* geometry) { delete geometry; }

SLOPIFC_EXPORT uint32_t slopifc_native_geometry_memory(const Geometry* geometry, uint64_t* data, uint64_t* allocated) {
    if (!geometry || !data || !allocated) return fail(InvalidArgument, "geometry or output is null");
    geometry->memory(*data, *allocated);
    return Ok;
}

SLOPIFC_EXPORT uint32_t slopifc_native_geometry_report_json(const Report* report, const char** bytes, uint64_t* length) {
    if (!report || !bytes || !length) return fail(InvalidArgument, "report or output is null");
    *bytes = report->json.data();
    *length = report->json.size();
    return Ok;
}

SLOPIFC_EXPORT void slopifc_native_geometry_report_close(Report* report) { delete report; }

SLOPIFC_EXPORT uint32_t slopifc_native_geometry_iterator_create(const Model* model, uint32_t flags, uint32_t selected,
                                                                const uint64_t* ids, uint64_t count,
                                                                const BatchOptions* options, Iterator** iterator) {
    return createIterator(model, flags, selected, ids, count, options, &defaultQuality, iterator);
}

SLOPIFC_EXPORT uint32_t slopifc_native_geometry_iterator_create_quality(const Model* model, uint32_t flags, uint32_t selected,
                                                                        const uint64_t* ids, uint64_t count,
                                                                        const BatchOptions* options,
                                                                        const CurveQuality* quality, Iterator** iterator) {
    return createIterator(model, flags, selected, ids, count, options, quality, iterator);
}

// Hands out the next batch, or none (status Ok) once every geometry has been handed out.
SLOPIFC_EXPORT uint32_t slopifc_native_geometry_iterator_next(Iterator* iterator, Geometry** batch) {
    if (!iterator || !batch) return fail(InvalidArgument, "iterator or output is null");
    *batch = nullptr;
    if (iterator->cancellation.requested) return fail(Cancelled, "geometry iteration was cancelled");
    if (iterator->status) return fail(iterator->status, iterator->diagnostics.failure);
    Prepared& prepared = iterator->prepared;
    BatchMemory& memory = iterator->memory;
    if (!iterator->started) {
        iterator->started = true;
        iterator->status = prepare(*iterator->model, iterator->request, &iterator->cancellation, prepared, iterator->diagnostics);
        for (const PreparedGeometry& geometry : prepared.geometries) memory.scratch += bytes(geometry);
        memory.scratchPeak = memory.scratch;
        if (iterator->status) return iterator->status;
    }
    if (iterator->next >= prepared.geometries.size()) {
        prepared.geometries.clear();
        prepared.geometries.shrink_to_fit();
        memory.scratch = 0;
        return Ok;
    }
    std::vector<uint32_t> geometries;
    uint64_t total = 0;
    while (iterator->next < prepared.geometries.size()) {
        uint64_t size = bytes(prepared.geometries[iterator->next]);
        if (!geometries.empty() && total + size > iterator->targetBytes) break;
        total += size;
        geometries.push_back(static_cast<uint32_t>(iterator->next++));
    }
    auto output = build(prepared, geometries);
    uint64_t allocated;
    output->memory(output->pinnedBytes, allocated);
    output->pinned = iterator->pinned;
    iterator->pinned->bytes += output->pinnedBytes;
    iterator->pinned->peak = std::max(iterator->pinned->peak, iterator->pinned->bytes);
    memory.outputPeak = std::max(memory.outputPeak, output->pinnedBytes);
    *batch = output.release();
    return Ok;
}

// Context and cache stay 0: the stand-in keeps no parse context or cache of its own.
SLOPIFC_EXPORT uint32_t slopifc_native_geometry_iterator_memory(const Iterator* iterator, BatchMemory* memory) {
    if (!iterator || !memory) return fail(InvalidArgument, "iterator or output is null");
    *memory = iterator->memory;
    memory->pinned = iterator->pinned->bytes;
    memory->pinnedPeak = iterator->pinned->peak;
    return Ok;
}

SLOPIFC_EXPORT uint32_t slopifc_native_geometry_iterator_report(const Iterator* iterator, Report** report) {
    if (!iterator || !report) return fail(InvalidArgument, "iterator or output is null");
    *report = new Report{iterator->diagnostics.json()};
    return Ok;
}

SLOPIFC_EXPORT void slopifc_native_geometry_iterator_cancel(Iterator* iterator) {
    if (iterator) iterator->cancellation.requested = true;
}

SLOPIFC_EXPORT void slopifc_native_geometry_iterator_close(Iterator* iterator) { delete iterator; }

SLOPIFC_EXPORT const RenderDescriptor* slopifc_native_geometry_batch_descriptor(const Geometry* batch) {
    return batch ? &batch->descriptor : nullptr;
}

SLOPIFC_EXPORT void slopifc_native_geometry_batch_close(Geometry* batch) {
    if (batch && batch->pinned) batch->pinned->bytes -= batch->pinnedBytes;
    delete batch;
}
