/*
 * Manifest records: an overall version and minimum, the client app's download details, and
 * optional banners that default to null.
 */
namespace PelvaVex.Core.Ports;

public record Manifest(
    string Version,
    string MinVersion,
    AppInfo Client,
    BannerInfo[]? Banners = null
);

public record AppInfo(
    string Version,
    string MinVersion,
    string Path,
    string Checksum,
    string Url
);

public record BannerInfo(
    string ImageUrl,
    string Title,
    string Description,
    string Url
);
