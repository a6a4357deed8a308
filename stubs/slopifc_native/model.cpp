// Stand-in for the native SlopIfc engine: reads ISO 10303-21 text into a Model and serves the
// model, entity and attribute exports of the C ABI. Spans handed out point into the Model and stay
// valid until slopifc_native_close.
#include "model.h"

#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <fstream>
#include <sstream>

namespace slopifc {

const Entity* Model::find(uint64_t id) const {
    auto found = positions.find(id);
    return found == positions.end() ? nullptr : &entities[found->second];
}

const Value& attribute(const Entity& entity, size_t index) {
    static const Value omitted;
    return index < entity.attributes.size() ? entity.attributes[index] : omitted;
}

namespace {

thread_local std::string lastError;

struct ParseFailure {
    std::string message;
};

void appendUtf8(std::string& out, uint32_t code) {
    if (code < 0x80) {
        out += static_cast<char>(code);
    } else if (code < 0x800) {
        out += static_cast<char>(0xC0 | (code >> 6));
        out += static_cast<char>(0x80 | (code & 0x3F));
    } else if (code < 0x10000) {
        out += static_cast<char>(0xE0 | (code >> 12));
        out += static_cast<char>(0x80 | ((code >> 6) & 0x3F));
        out += static_cast<char>(0x80 | (code & 0x3F));
    } else {
        out += static_cast<char>(0xF0 | (code >> 18));
        out += static_cast<char>(0x80 | ((code >> 12) & 0x3F));
        out += static_cast<char>(0x80 | ((code >> 6) & 0x3F));
        out += static_cast<char>(0x80 | (code & 0x3F));
    }
}

class Parser {
public:
    explicit Parser(const std::string& text) : begin(text.c_str()), p(begin), end(begin + text.size()) {}

    Model parse() {
        Model model;
        expectKeyword("ISO-10303-21");
        expect(';');
        expectKeyword("HEADER");
        expect(';');
        while (!tryKeyword("ENDSEC")) {
            std::string name = keyword();
            std::vector<Value> parameters = list();
            expect(';');
            if (name == "FILE_SCHEMA" && !parameters.empty() && !parameters[0].children.empty())
                model.schema = parameters[0].children[0].text;
        }
        expect(';');
        expectKeyword("DATA");
        expect(';');
        while (!tryKeyword("ENDSEC")) {
            expect('#');
            Entity entity;
            entity.id = number();
            expect('=');
            if (peek() == '(') throw ParseFailure{"complex instance #" + std::to_string(entity.id) + " is not supported"};
            entity.fileType = keyword();
            entity.type = findType(entity.fileType);
            entity.attributes = list();
            expect(';');
            if (!model.positions.emplace(entity.id, model.entities.size()).second)
                throw ParseFailure{"duplicate instance #" + std::to_string(entity.id)};
            model.entities.push_back(std::move(entity));
        }
        expect(';');
        expectKeyword("END-ISO-10303-21");
        expect(';');
        return model;
    }

private:
    // The text is null-terminated, so the C string functions below stop at its end.
    const char* begin;
    const char* p;
    const char* end;

    void skip() {
        for (;;) {
            while (p < end && std::strchr(" \t\r\n", *p) && *p) p++;
            if (end - p >= 2 && p[0] == '/' && p[1] == '*') {
                const char* close = std::strstr(p + 2, "*/");
                if (!close || close >= end) throw ParseFailure{"unterminated comment"};
                p = close + 2;
            } else {
                return;
            }
        }
    }

    char peek() {
        skip();
        if (p >= end) throw ParseFailure{"unexpected end of file"};
        return *p;
    }

    void expect(char c) {
        if (peek() != c) throw ParseFailure{std::string("expected '") + c + "' at offset " + std::to_string(offset())};
        p++;
    }

    size_t offset() const { return static_cast<size_t>(p - begin); }

    static bool keywordChar(char c) { return std::isalnum(static_cast<unsigned char>(c)) || c == '_' || c == '-'; }

    std::string keyword() {
        skip();
        const char* start = p;
        while (p < end && keywordChar(*p)) p++;
        if (p == start) throw ParseFailure{"expected a keyword"};
        return std::string(start, p);
    }

    bool tryKeyword(const char* word) {
        skip();
        size_t n = std::strlen(word);
        if (static_cast<size_t>(end - p) < n || std::strncmp(p, word, n) != 0 || (p + n < end && keywordChar(p[n])))
            return false;
        p += n;
        return true;
    }

    void expectKeyword(const char* word) {
        if (!tryKeyword(word)) throw ParseFailure{std::string("expected ") + word};
    }

    uint64_t number() {
        skip();
        char* after = nullptr;
        unsigned long long value = std::strtoull(p, &after, 10);
        if (after == p) throw ParseFailure{"expected an instance number"};
        p = after;
        return value;
    }

    std::vector<Value> list() {
        std::vector<Value> values;
        expect('(');
        if (peek() == ')') {
            p++;
            return values;
        }
        for (;;) {
            values.push_back(value());
            if (peek() == ',') {
                p++;
                continue;
            }
            expect(')');
            return values;
        }
    }

    Value value() {
        Value v;
        char c = peek();
        if (c == '$') {
            p++;
        } else if (c == '*') {
            p++;
            v.kind = Kind::Derived;
        } else if (c == '#') {
            p++;
            v.kind = Kind::Reference;
            v.reference = number();
        } else if (c == '\'') {
            v.kind = Kind::String;
            v.text = string();
        } else if (c == '.') {
            const char* close = static_cast<const char*>(std::memchr(p + 1, '.', end - p - 1));
            if (!close) throw ParseFailure{"unterminated enumeration"};
            v.kind = Kind::Enumeration;
            v.text.assign(p + 1, close);
            p = close + 1;
        } else if (c == '"') {
            v.kind = Kind::Binary;
            binary(v);
        } else if (c == '(') {
            v.kind = Kind::List;
            v.children = list();
        } else if (c == '-' || c == '+' || std::isdigit(static_cast<unsigned char>(c))) {
            const char* start = p;
            if (*p == '-' || *p == '+') p++;
            while (p < end && (std::isdigit(static_cast<unsigned char>(*p)) || std::strchr(".Ee+-", *p)) && *p) p++;
            std::string token(start, p);
            if (token.find_first_of(".Ee") == std::string::npos) {
                v.kind = Kind::Integer;
                v.integer = std::strtoll(token.c_str(), nullptr, 10);
            } else {
                v.kind = Kind::Real;
                v.real = std::strtod(token.c_str(), nullptr);
            }
        } else if (std::isalpha(static_cast<unsigned char>(c))) {
            v.kind = Kind::TypedWrapper;
            v.text = keyword();
            expect('(');
            v.children.push_back(value());
            expect(')');
        } else {
            throw ParseFailure{std::string("unexpected '") + c + "'"};
        }
        return v;
    }

    static uint32_t hex(const char* digits, size_t count) {
        uint32_t code = 0;
        for (size_t i = 0; i < count; i++) {
            char d = digits[i];
            if (!std::isxdigit(static_cast<unsigned char>(d))) throw ParseFailure{"invalid hexadecimal digit in string"};
            code = code * 16 + static_cast<uint32_t>(std::isdigit(static_cast<unsigned char>(d)) ? d - '0' : std::toupper(d) - 'A' + 10);
        }
        return code;
    }

    // Decodes the ISO 10303-21 string escapes: '' and \\, \S\c, \X\hh, and \X2\ or \X4\ runs
    // closed by \X0\.
    std::string string() {
        std::string out;
        p++;
        for (;;) {
            if (p >= end) throw ParseFailure{"unterminated string"};
            char c = *p++;
            if (c == '\'') {
                if (p < end && *p == '\'') {
                    out += '\'';
                    p++;
                    continue;
                }
                return out;
            }
            if (c != '\\') {
                out += c;
            } else if (end - p >= 1 && *p == '\\') {
                out += '\\';
                p++;
            } else if (end - p >= 3 && p[0] == 'S' && p[1] == '\\') {
                appendUtf8(out, static_cast<unsigned char>(p[2]) + 128);
                p += 3;
            } else if (end - p >= 4 && p[0] == 'X' && p[1] == '\\') {
                appendUtf8(out, hex(p + 2, 2));
                p += 4;
            } else if (end - p >= 3 && p[0] == 'X' && (p[1] == '2' || p[1] == '4') && p[2] == '\\') {
                size_t width = p[1] == '2' ? 4 : 8;
                p += 3;
                while (!(end - p >= 4 && std::strncmp(p, "\\X0\\", 4) == 0)) {
                    if (static_cast<size_t>(end - p) < width) throw ParseFailure{"unterminated \\X2\\ or \\X4\\ string"};
                    appendUtf8(out, hex(p, width));
                    p += width;
                }
                p += 4;
            } else {
                out += c;
            }
        }
    }

    // The first digit counts the unused leading bits; the other hexadecimal digits carry the bits.
    void binary(Value& v) {
        const char* close = static_cast<const char*>(std::memchr(p + 1, '"', end - p - 1));
        if (!close || close - p < 2) throw ParseFailure{"invalid binary"};
        std::string digits(p + 2, close);
        uint32_t unused = hex(p + 1, 1);
        if (unused > 3 || (digits.empty() && unused)) throw ParseFailure{"invalid binary"};
        v.bits = digits.size() * 4 - unused;
        if (digits.size() % 2) digits.insert(0, "0");
        for (size_t i = 0; i < digits.size(); i += 2) v.binary.push_back(static_cast<uint8_t>(hex(&digits[i], 2)));
        p = close + 1;
    }
};

uint32_t open(const std::string& text, Model** out) {
    if (!out) return fail(InvalidArgument, "output pointer is null");
    *out = nullptr;
    try {
        *out = new Model(Parser(text).parse());
        return Ok;
    } catch (const ParseFailure& failure) {
        return fail(ParseError, "not an IFC STEP file: " + failure.message);
    }
}

struct EntityDescriptor {
    uint32_t version, size;
    uint64_t reserved, id;
    uint32_t type, attributeCount;
    Span typeName, guid;
};
static_assert(sizeof(EntityDescriptor) == 64, "NativeEntity");

struct ValueDescriptor {
    uint32_t version, size;
    uint64_t reserved, kind, childCount;
    int64_t integer;
    double real;
    Span text;
    uint64_t reference;
    Span binary;
    uint64_t bits;
};
static_assert(sizeof(ValueDescriptor) == 96, "NativeValue");

EntityDescriptor describe(const Entity& entity) {
    static const uint32_t root = findType("IfcRoot");
    Span guid{nullptr, 0};
    if (isSubtype(entity.type, root) && !entity.attributes.empty() && entity.attributes[0].kind == Kind::String)
        guid = span(entity.attributes[0].text);
    return {1, sizeof(EntityDescriptor), 0, entity.id, entity.type, static_cast<uint32_t>(entity.attributes.size()),
            span(entityTypeName(entity)), guid};
}

uint32_t lookup(const Model* model, uint64_t id, const Entity** entity) {
    if (!model) return fail(InvalidArgument, "model is null");
    *entity = model->find(id);
    return *entity ? Ok : fail(NotFound, "entity #" + std::to_string(id) + " does not exist");
}

}  // namespace

uint32_t fail(uint32_t status, const std::string& message) {
    lastError = message;
    return status;
}

TextDescriptor describe(const std::string& text) { return {1, sizeof(TextDescriptor), 0, span(text)}; }

std::string quote(const std::string& text) {
    std::string out = "\"";
    for (char c : text) {
        if (static_cast<unsigned char>(c) < 0x20) {
            char escaped[8];
            std::snprintf(escaped, sizeof escaped, "\\u%04x", c);
            out += escaped;
            continue;
        }
        if (c == '"' || c == '\\') out += '\\';
        out += c;
    }
    return out + "\"";
}

}  // namespace slopifc

using namespace slopifc;

SLOPIFC_EXPORT uint32_t slopifc_native_abi_version() { return 1; }

SLOPIFC_EXPORT const char* slopifc_native_last_error() { return lastError.c_str(); }

SLOPIFC_EXPORT uint32_t slopifc_native_open_path(const char* path, uint64_t length, Model** model) {
    if (!path || length == 0) return fail(InvalidArgument, "path is empty");
    std::string name(path, length);
    std::ifstream file(name, std::ios::binary);
    if (!file) return fail(NotFound, "cannot open " + name);
    std::ostringstream text;
    text << file.rdbuf();
    return open(text.str(), model);
}

SLOPIFC_EXPORT uint32_t slopifc_native_open_bytes(const char* bytes, uint64_t length, Model** model) {
    if (!bytes || length == 0) return fail(InvalidArgument, "no bytes to open");
    return open(std::string(bytes, length), model);
}

SLOPIFC_EXPORT void slopifc_native_close(Model* model) { delete model; }

SLOPIFC_EXPORT uint32_t slopifc_native_count(const Model* model, uint64_t* count) {
    if (!model || !count) return fail(InvalidArgument, "model or output is null");
    *count = model->entities.size();
    return Ok;
}

SLOPIFC_EXPORT uint32_t slopifc_native_schema(const Model* model, TextDescriptor* text) {
    if (!model || !text) return fail(InvalidArgument, "model or output is null");
    *text = describe(model->schema);
    return Ok;
}

SLOPIFC_EXPORT uint32_t slopifc_native_entity_at(const Model* model, uint64_t index, EntityDescriptor* out) {
    if (!model || !out) return fail(InvalidArgument, "model or output is null");
    if (index >= model->entities.size()) return fail(NotFound, "entity index " + std::to_string(index) + " is out of range");
    *out = describe(model->entities[index]);
    return Ok;
}

SLOPIFC_EXPORT uint32_t slopifc_native_entity(const Model* model, uint64_t id, EntityDescriptor* out) {
    const Entity* entity;
    if (uint32_t status = lookup(model, id, &entity)) return status;
    *out = describe(*entity);
    return Ok;
}

SLOPIFC_EXPORT uint32_t slopifc_native_metadata(const Model* model, const uint64_t* ids, uint64_t count,
                                                EntityDescriptor* out, uint64_t capacity) {
    if (count && (!ids || !out)) return fail(InvalidArgument, "ids or output is null");
    if (capacity < count) return fail(InvalidArgument, "metadata capacity is smaller than the id count");
    for (uint64_t i = 0; i < count; i++) {
        const Entity* entity;
        if (uint32_t status = lookup(model, ids[i], &entity)) return status;
        out[i] = describe(*entity);
    }
    return Ok;
}

SLOPIFC_EXPORT uint32_t slopifc_native_attribute_name(const Model* model, uint64_t id, uint64_t index, TextDescriptor* out) {
    const Entity* entity;
    if (uint32_t status = lookup(model, id, &entity)) return status;
    if (entity->type == UnknownType) return fail(Unsupported, "type " + entity->fileType + " has no attribute names");
    const auto& names = typeAttributes(entity->type);
    if (index >= names.size()) return fail(InvalidArgument, "attribute index " + std::to_string(index) + " is out of range");
    *out = describe(names[index]);
    return Ok;
}

SLOPIFC_EXPORT uint32_t slopifc_native_value(const Model* model, uint64_t id, const uint64_t* path, uint64_t length,
                                             ValueDescriptor* out) {
    const Entity* entity;
    if (uint32_t status = lookup(model, id, &entity)) return status;
    if (!path || length == 0) return fail(InvalidArgument, "the path must name an attribute");
    const std::vector<Value>* level = &entity->attributes;
    const Value* value = nullptr;
    for (uint64_t i = 0; i < length; i++) {
        if (path[i] >= level->size()) return fail(InvalidArgument, "path index " + std::to_string(path[i]) + " is out of range");
        value = &(*level)[path[i]];
        level = &value->children;
    }
    *out = {1, sizeof(ValueDescriptor), 0, static_cast<uint64_t>(value->kind), value->children.size(), value->integer,
            value->real, span(value->text), value->reference, span(value->binary), value->bits};
    return Ok;
}

SLOPIFC_EXPORT uint32_t slopifc_native_is_a(const Model* model, uint64_t id, const char* name, uint64_t length, uint32_t* result) {
    const Entity* entity;
    if (uint32_t status = lookup(model, id, &entity)) return status;
    if (!name || length == 0) return fail(InvalidArgument, "type name is empty");
    *result = isA(*entity, std::string(name, length).c_str()) ? 1 : 0;
    return Ok;
}

// Reports the match count in required; ids is filled only when capacity holds them all.
SLOPIFC_EXPORT uint32_t slopifc_native_query_type(const Model* model, const char* name, uint64_t length, uint32_t subtypes,
                                                  uint64_t* ids, uint64_t capacity, uint64_t* required) {
    if (!model || !required) return fail(InvalidArgument, "model or output is null");
    if (!name || length == 0) return fail(InvalidArgument, "type name is empty");
    std::string type(name, length);
    uint32_t wanted = findType(type);
    std::vector<uint64_t> matches;
    for (const Entity& entity : model->entities) {
        bool match = subtypes || wanted == UnknownType ? isA(entity, type.c_str()) : entity.type == wanted;
        if (match) matches.push_back(entity.id);
    }
    *required = matches.size();
    if (capacity < matches.size()) return capacity == 0 && !ids ? Ok : fail(InvalidArgument, "id buffer is too small");
    for (size_t i = 0; i < matches.size(); i++) ids[i] = matches[i];
    return Ok;
}

SLOPIFC_EXPORT uint32_t slopifc_native_cancellation_create(Cancellation** token) {
    if (!token) return fail(InvalidArgument, "output pointer is null");
    *token = new Cancellation();
    return Ok;
}

SLOPIFC_EXPORT void slopifc_native_cancellation_request(Cancellation* token) {
    if (token) token->requested = true;
}

SLOPIFC_EXPORT void slopifc_native_cancellation_close(Cancellation* token) { delete token; }
