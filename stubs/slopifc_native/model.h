// Stand-in for the native SlopIfc engine (slopifc_native): not the real engine. It parses IFC STEP
// text itself and serves the C ABI that SlopIfc/src/Native.cs binds to. This header holds the
// parsed model and the descriptor layouts that SlopIfc/src/SlopIfc.cs checks.
#pragma once
#include <atomic>
#include <cstdint>
#include <string>
#include <unordered_map>
#include <vector>

#define SLOPIFC_EXPORT extern "C" __attribute__((visibility("default")))

namespace slopifc {

enum Status : uint32_t {
    Ok = 0,
    InvalidArgument = 1,
    NotFound = 2,
    ParseError = 3,
    Unsupported = 4,
    GeometryFailed = 5,
    Cancelled = 7,
};

// The order is IfcValueKind's in SlopIfc.cs.
enum class Kind : uint8_t { Omitted, Derived, Integer, Real, String, Enumeration, Reference, List, TypedWrapper, Binary };

struct Value {
    Kind kind = Kind::Omitted;
    int64_t integer = 0;
    double real = 0;
    std::string text;  // decoded string, enumeration name, or the typed wrapper's type name
    uint64_t reference = 0;
    std::vector<uint8_t> binary;
    uint64_t bits = 0;
    std::vector<Value> children;  // list elements, or the one value a typed wrapper holds
};

constexpr uint32_t UnknownType = UINT32_MAX;

struct Entity {
    uint64_t id = 0;
    uint32_t type = UnknownType;
    std::string fileType;  // the type name as written in the file
    std::vector<Value> attributes;
};

struct Model {
    std::string schema;
    std::vector<Entity> entities;  // file order
    std::unordered_map<uint64_t, size_t> positions;

    const Entity* find(uint64_t id) const;
};

struct Cancellation {
    std::atomic<bool> requested{false};
};

// The IFC4 type table: canonical name, supertype and the full attribute list, inherited first.
uint32_t typeCount();
const std::string& typeName(uint32_t type);
const std::vector<std::string>& typeAttributes(uint32_t type);
uint32_t findType(const std::string& name);  // case-insensitive; UnknownType when absent
bool isSubtype(uint32_t type, uint32_t ancestor);
bool isA(const Entity& entity, const char* typeName);
// The entity's attribute, or an omitted value when the instance has fewer attributes.
const Value& attribute(const Entity& entity, size_t index);
const std::string& entityTypeName(const Entity& entity);

// Sets the thread's last error text and returns the status.
uint32_t fail(uint32_t status, const std::string& message);

struct Span {
    const void* pointer;
    uint64_t length;  // elements, not bytes
};

template <typename T>
Span span(const std::vector<T>& values) { return {values.empty() ? nullptr : values.data(), values.size()}; }
inline Span span(const std::string& text) { return {text.empty() ? nullptr : text.data(), text.size()}; }

struct TextDescriptor {
    uint32_t version, size;
    uint64_t reserved;
    Span text;
};
static_assert(sizeof(TextDescriptor) == 32, "NativeText");

TextDescriptor describe(const std::string& text);

// A JSON report, readable until its close export.
struct Report {
    std::string json;
};

// The text as a JSON string literal, quotes and escapes included.
std::string quote(const std::string& text);

}  // namespace slopifc
