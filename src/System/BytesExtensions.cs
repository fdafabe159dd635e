/*
 * Guesses a content type from the leading bytes of a byte array by comparing them with a short
 * table of file signatures, falling back to application/octet-stream when none match.
 */
using System.Net.Mime;

namespace System;

/// <summary>
/// 字节数组扩展类
/// </summary>
internal static class BytesExtensions
{
    /// <summary>
    /// 文件头签名与内容类型
    /// </summary>
    private static readonly (byte[] Signature, string ContentType)[] _signatures =
    [
        ([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A], MediaTypeNames.Image.Png),
        ([0xFF, 0xD8, 0xFF], MediaTypeNames.Image.Jpeg),
        ("GIF8"u8.ToArray(), MediaTypeNames.Image.Gif),
        ("%PDF"u8.ToArray(), MediaTypeNames.Application.Pdf),
        ([0x50, 0x4B, 0x03, 0x04], MediaTypeNames.Application.Zip),
    ];

    /// <summary>
    /// 根据文件头获取内容类型，未知时为 application/octet-stream
    /// </summary>
    /// <param name="bytes">字节数组</param>
    /// <returns>内容类型</returns>
    public static string GetContentTypeFromBytes(this byte[] bytes)
    {
        // Table order decides: the first signature that prefixes the bytes wins.
        foreach (var (signature, contentType) in _signatures)
        {
            if (bytes.AsSpan().StartsWith(signature))
            {
                return contentType;
            }
        }

        // An empty array, or one that no signature prefixes, ends up here.
        return MediaTypeNames.Application.Octet;
    }
}
