/*
 * Defines the license record, which carries a device binding, an issue and expiry window and a
 * feature list. It also defines shared JSON settings that use web naming defaults, write enums as
 * strings and emit compact output.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NortaNo.Windows.Core.Licensing;

public sealed record NortaNoLicense(
    int SchemaVersion,
    string LicenseId,
    string SubjectId,
    NortaNoLicensePlan Plan,
    string DeviceId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<string> Features,
    string? InstitutionId = null,
    string? RolloutId = null,
    string? SeatId = null);

public static class NortaNoLicenseJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = false,
    };
}
