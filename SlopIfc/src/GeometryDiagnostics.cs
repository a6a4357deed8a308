/*
 * Carries geometry extraction diagnostics: a versioned report made of per-item records and counts,
 * attached to a geometry-specific exception.
 */
namespace SlopIfc;

public sealed record GeometryDiagnosticRecord(string ProductId, string ItemId, string Reason);

public sealed record GeometryDiagnosticReport(
    int Version,
    string Mode,
    string Failure,
    ulong ObservedCount,
    ulong StoredCount,
    bool Truncated,
    System.Text.Json.JsonElement Counts,
    IReadOnlyList<GeometryDiagnosticRecord> Records);

public sealed class IfcGeometryException : IfcException
{
    /// <summary>
    /// Holds whatever the constructor received, so it can be null even though its type is
    /// non-nullable.
    /// </summary>
    public GeometryDiagnosticReport Report { get; }

    /// <summary>
    /// The report can be null when the native side produced none.
    /// </summary>
    public IfcGeometryException(string message, uint status, GeometryDiagnosticReport? report)
        : base(message, status)
    {
        Report = report!;
    }
}
