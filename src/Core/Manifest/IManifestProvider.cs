namespace PelvaVex.Core.Manifest;

using Manifest = PelvaVex.Core.Ports.Manifest;

/// <summary>
/// マニフェストの取得元
/// </summary>
public interface IManifestProvider
{
    Task<Manifest> FetchManifestAsync();
}
