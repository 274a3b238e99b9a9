/*
 * Holds an issued license's product, id, customer, machine and issue time.
 */
namespace IconChanger2026;

internal sealed record ProLicense(
    string Product,
    string LicenseId,
    string Customer,
    string MachineId,
    DateTime IssuedUtc);
