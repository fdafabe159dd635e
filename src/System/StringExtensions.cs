using Microsoft.AspNetCore.StaticFiles;
using System.Net.Mime;

namespace System;

/// <summary>
/// 字符串扩展类（Base64、内容类型）
/// </summary>
internal static class StringExtensions
{
    /// <summary>
    /// 文件扩展名与内容类型的映射
    /// </summary>
    private static readonly FileExtensionContentTypeProvider _contentTypeProvider = new FileExtensionContentTypeProvider();

    /// <summary>
    /// 常用内容类型对应的文件扩展名
    /// </summary>
    private static readonly Dictionary<string, string> _extensions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["image/png"] = ".png",
        ["image/jpeg"] = ".jpg",
        ["image/gif"] = ".gif",
        ["application/pdf"] = ".pdf",
        ["application/zip"] = ".zip",
        ["text/plain"] = ".txt",
        ["application/json"] = ".json",
    };

    /// <summary>
    /// 是否为 Base64 字符串
    /// </summary>
    /// <param name="str">字符串</param>
    /// <returns>真假</returns>
    public static bool IsBase64ByString(this string str)
    {
        if (string.IsNullOrWhiteSpace(str) || str.Length % 4 != 0)
        {
            return false;
        }

        return Convert.TryFromBase64String(str, new byte[str.Length], out _);
    }

    /// <summary>
    /// 获取 Base64 字符串（或 data URI）的字节数组
    /// </summary>
    /// <param name="str">Base64 字符串，如 data:image/png;base64,...</param>
    /// <returns>字节数组</returns>
    public static byte[] GetBytesFromBase64String(this string str)
    {
        if (str.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            str = str[(str.IndexOf(',') + 1)..];
        }

        return Convert.FromBase64String(str);
    }

    /// <summary>
    /// 根据文件名获取内容类型，未知时为 application/octet-stream
    /// </summary>
    /// <param name="fileName">文件名</param>
    /// <returns>内容类型</returns>
    public static string GetContentTypeFromFilename(this string fileName) =>
        _contentTypeProvider.TryGetContentType(fileName, out var contentType) ? contentType : MediaTypeNames.Application.Octet;

    /// <summary>
    /// 根据内容类型获取文件扩展名（含点），未知时为 .bin
    /// </summary>
    /// <param name="contentType">内容类型</param>
    /// <returns>文件扩展名</returns>
    public static string GetExtensionFromContentType(this string contentType) =>
        _extensions.TryGetValue(contentType.Split(';')[0].Trim(), out var extension) ? extension : ".bin";
}
