/*
 * Describes an installed app: whether it is present, its version, path and size.
 */
namespace PelvaVex.Core.Ports;

public record LocalStatus(
    bool IsInstalled,
    string InstalledVersion,
    string InstallPath,
    long InstalledSizeBytes
);
