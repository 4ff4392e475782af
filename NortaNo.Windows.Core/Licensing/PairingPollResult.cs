/*
 * Result of polling a pairing session: its status, plus an optional signed license and message.
 */
namespace NortaNo.Windows.Core.Licensing;

public sealed record PairingPollResult(
    PairingStatus Status,
    SignedNortaNoLicense? License,
    string? Message);
