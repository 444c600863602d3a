using System.Security.Cryptography;

namespace PelvaVex.Core.Integrity;

/// <summary>
/// ファイルのハッシュ検証と展開先パスの検査
/// </summary>
public class IntegrityChecker
{
    /// <summary>
    /// ファイルの SHA-256 を小文字の16進文字列で返す
    /// </summary>
    public async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(filePath);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexStringLower(hash);
    }

    public async Task<bool> VerifyFileHashAsync(string filePath, string expectedHash, CancellationToken cancellationToken = default)
    {
        var actualHash = await ComputeSha256Async(filePath, cancellationToken);
        return string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 展開先がルートフォルダの内側にあるか（ZipSlip 対策）
    /// </summary>
    public bool IsSafeExtractPath(string rootDirectory, string targetPath)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(targetPath).StartsWith(root, StringComparison.Ordinal);
    }
}
