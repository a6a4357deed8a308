// Stand-in for the native SlopIfc engine: the validation and georeferencing exports of the C ABI.
// Each report is built as JSON text when it is made and stays readable until its close export.
//
// Validation report:
//   {"entities_checked": n, "budget_exhausted": bool, "truncated": bool,
//    "diagnostics": [{"id": express id, "code": "...", "message": "..."}]}
//   codes: missing_reference, invalid_global_id, duplicate_global_id, attribute_count.
//   truncated: more diagnostics were found than maxDiagnostics lets through.
//   budget_exhausted: the work budget (entities) ran out before the last entity.
//
// Georeferencing report (a part the model lacks is null; so is an omitted attribute):
//   {"map_conversion": {"eastings", "northings", "orthogonal_height", "x_axis_abscissa",
//                       "x_axis_ordinate", "scale"} (numbers, as written in the file),
//    "projected_crs": {"name", "geodetic_datum", "map_projection", "map_zone", "map_unit"} (strings),
//    "site": {"ref_latitude", "ref_longitude" (decimal degrees), "ref_elevation" (project length unit)}}
#include "model.h"

#include <charconv>
#include <cmath>

namespace slopifc {
namespace {

// The shortest text that reads back as the value, in plain notation where that fits.
std::string number(double value) {
    if (!std::isfinite(value)) return "null";
    char digits[64];
    auto result = std::to_chars(digits, digits + sizeof digits, value, std::chars_format::fixed);
    if (result.ec != std::errc()) result = std::to_chars(digits, digits + sizeof digits, value);
    return std::string(digits, result.ptr);
}

std::string attributeName(const Entity& entity, size_t index) {
    if (entity.type != UnknownType && index < typeAttributes(entity.type).size()) return typeAttributes(entity.type)[index];
    return "attribute " + std::to_string(index);
}

struct Validation {
    const Model& model;
    uint32_t maxDiagnostics;
    uint64_t found = 0;
    std::string diagnostics;
    std::unordered_map<std::string, uint64_t> guids;

    void report(const Entity& entity, const char* code, const std::string& message) {
        if (found++ >= maxDiagnostics) return;
        if (!diagnostics.empty()) diagnostics += ',';
        diagnostics += "{\"id\":" + std::to_string(entity.id) + ",\"code\":" + quote(code) + ",\"message\":" + quote(message) + "}";
    }

    void references(const Entity& entity, const std::string& attribute, const Value& value) {
        if (value.kind == Kind::Reference && !model.find(value.reference))
            report(entity, "missing_reference", attribute + " refers to #" + std::to_string(value.reference) + ", which does not exist");
        for (const Value& child : value.children) references(entity, attribute, child);
    }

    void globalId(const Entity& entity) {
        const Value& value = entity.attributes[0];
        static const char alphabet[] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
        if (value.kind != Kind::String || value.text.size() != 22 ||
            value.text.find_first_not_of(alphabet) != std::string::npos) {
            report(entity, "invalid_global_id", "GlobalId is not 22 characters of the IFC base64 alphabet");
            return;
        }
        auto first = guids.emplace(value.text, entity.id);
        if (!first.second)
            report(entity, "duplicate_global_id", "GlobalId " + value.text + " is also used by #" + std::to_string(first.first->second));
    }

    void check(const Entity& entity) {
        static const uint32_t root = findType("IfcRoot");
        for (size_t i = 0; i < entity.attributes.size(); i++) references(entity, attributeName(entity, i), entity.attributes[i]);
        if (isSubtype(entity.type, root) && !entity.attributes.empty()) globalId(entity);
        if (entity.type != UnknownType && entity.attributes.size() != typeAttributes(entity.type).size())
            report(entity, "attribute_count", typeName(entity.type) + " has " + std::to_string(typeAttributes(entity.type).size()) +
                                                  " attributes, the instance " + std::to_string(entity.attributes.size()));
    }
};

std::string real(const Value& value) {
    if (value.kind == Kind::Real) return number(value.real);
    if (value.kind == Kind::Integer) return number(static_cast<double>(value.integer));
    return "null";
}

std::string text(const Value& value) { return value.kind == Kind::String ? quote(value.text) : "null"; }

const Entity* target(const Model& model, const Value& value, const char* type) {
    const Entity* entity = value.kind == Kind::Reference ? model.find(value.reference) : nullptr;
    return entity && isA(*entity, type) ? entity : nullptr;
}

// An IfcSIUnit as its prefix and name (MILLIMETRE), an IfcConversionBasedUnit by its name.
std::string unitName(const Entity* unit) {
    if (unit && isA(*unit, "IfcSIUnit")) {
        const Value& prefix = attribute(*unit, 2);
        const Value& name = attribute(*unit, 3);
        if (name.kind == Kind::Enumeration) return quote((prefix.kind == Kind::Enumeration ? prefix.text : "") + name.text);
    }
    if (unit && isA(*unit, "IfcConversionBasedUnit")) return text(attribute(*unit, 2));
    return "null";
}

// A compound plane angle: 3 or 4 integers (degrees, minutes, seconds, millionths of a second), all
// negative for southern or western angles.
std::string degrees(const Value& value) {
    if (value.kind != Kind::List || value.children.size() < 3 || value.children.size() > 4) return "null";
    const int64_t millionths[] = {3600000000, 60000000, 1000000, 1};
    int64_t sum = 0;
    for (size_t i = 0; i < value.children.size(); i++) {
        if (value.children[i].kind != Kind::Integer) return "null";
        sum += value.children[i].integer * millionths[i];
    }
    return number(static_cast<double>(sum) / 3600000000.0);
}

std::string georeferencing(const Model& model) {
    const Entity* conversion = nullptr;
    const Entity* site = nullptr;
    for (const Entity& entity : model.entities) {
        if (!conversion && isA(entity, "IfcMapConversion")) conversion = &entity;
        if (!site && isA(entity, "IfcSite")) site = &entity;
    }
    std::string json = "{\"map_conversion\":";
    if (conversion) {
        json += "{\"eastings\":" + real(attribute(*conversion, 2)) + ",\"northings\":" + real(attribute(*conversion, 3)) +
                ",\"orthogonal_height\":" + real(attribute(*conversion, 4)) + ",\"x_axis_abscissa\":" + real(attribute(*conversion, 5)) +
                ",\"x_axis_ordinate\":" + real(attribute(*conversion, 6)) + ",\"scale\":" + real(attribute(*conversion, 7)) + "}";
    } else {
        json += "null";
    }
    const Entity* crs = conversion ? target(model, attribute(*conversion, 1), "IfcProjectedCRS") : nullptr;
    json += ",\"projected_crs\":";
    if (crs) {
        json += "{\"name\":" + text(attribute(*crs, 0)) + ",\"geodetic_datum\":" + text(attribute(*crs, 2)) +
                ",\"map_projection\":" + text(attribute(*crs, 4)) + ",\"map_zone\":" + text(attribute(*crs, 5)) +
                ",\"map_unit\":" + unitName(target(model, attribute(*crs, 6), "IfcNamedUnit")) + "}";
    } else {
        json += "null";
    }
    json += ",\"site\":";
    if (site) {
        json += "{\"ref_latitude\":" + degrees(attribute(*site, 9)) + ",\"ref_longitude\":" + degrees(attribute(*site, 10)) +
                ",\"ref_elevation\":" + real(attribute(*site, 11)) + "}";
    } else {
        json += "null";
    }
    return json + "}";
}

}  // namespace
}  // namespace slopifc

using namespace slopifc;

SLOPIFC_EXPORT uint32_t slopifc_native_validate(const Model* model, uint32_t maxDiagnostics, uint64_t workBudget,
                                                uint32_t hasWorkBudget, const Cancellation* token, Report** report) {
    if (!model || !report) return fail(InvalidArgument, "model or output is null");
    *report = nullptr;
    Validation validation{*model, maxDiagnostics, 0, {}, {}};
    uint64_t checked = 0;
    for (const Entity& entity : model->entities) {
        if (token && token->requested) return fail(Cancelled, "validation was cancelled");
        if (hasWorkBudget && checked == workBudget) break;
        validation.check(entity);
        checked++;
    }
    *report = new Report{"{\"entities_checked\":" + std::to_string(checked) +
                         ",\"budget_exhausted\":" + (checked < model->entities.size() ? "true" : "false") +
                         ",\"truncated\":" + (validation.found > maxDiagnostics ? "true" : "false") +
                         ",\"diagnostics\":[" + validation.diagnostics + "]}"};
    return Ok;
}

SLOPIFC_EXPORT uint32_t slopifc_native_validation_json(const Report* report, TextDescriptor* text) {
    if (!report || !text) return fail(InvalidArgument, "report or output is null");
    *text = describe(report->json);
    return Ok;
}

SLOPIFC_EXPORT void slopifc_native_validation_close(Report* report) { delete report; }

SLOPIFC_EXPORT uint32_t slopifc_native_georeferencing(const Model* model, Report** report) {
    if (!model || !report) return fail(InvalidArgument, "model or output is null");
    *report = new Report{georeferencing(*model)};
    return Ok;
}

SLOPIFC_EXPORT uint32_t slopifc_native_georeferencing_json(const Report* report, TextDescriptor* text) {
    if (!report || !text) return fail(InvalidArgument, "report or output is null");
    *text = describe(report->json);
    return Ok;
}

SLOPIFC_EXPORT void slopifc_native_georeferencing_close(Report* report) { delete report; }
