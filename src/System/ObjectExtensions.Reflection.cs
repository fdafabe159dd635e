/*
 * Converts loose values into typed values, and builds a file name and content type for file-like
 * values. GetFileInfo accepts a FileStream, a byte array, a data URI, a base64 string or an
 * existing path, and throws ArgumentException for anything else. Generated names join an optional
 * prefix, the local time down to the millisecond and an extension taken from the content type.
 * ChangeType deals in turn with null or blank input, exact type matches, Nullable, enums and a few
 * special types, then falls back to Convert.ChangeType with the invariant culture.
 */
using System.Buffers;
using System.Globalization;
using System.Reflection;

namespace System;

/// <summary>
/// 对象扩展，提供一个 <see cref="ChangeType"/> 方法
/// </summary>
internal static class ObjectExtensions
{
    /// <summary>
    /// Gives a 17-digit timestamp; two names made in the same millisecond with the same prefix and
    /// content type are identical.
    /// </summary>
    private const string FILE_NAME_DATE_TIME_FORMAT = "yyyyMMddHHmmssfff";

    public static (string FileName, string ContentType) GetFileInfo(this object file, string prefix = "")
    {
        switch (file)
        {
            case Stream stream:
                // Only a FileStream carries a name to use; any other stream falls through to the
                // ArgumentException.
                if (stream is FileStream fileStream)
                {
                    return (Path.GetFileName(fileStream.Name), fileStream.Name.GetContentTypeFromFilename());
                }
                else
                {
                    break;
                }
            case byte[] bytes:
                return bytes.GetFileInfo(prefix);
            case string str:
                // The checks run in order: a string that is valid base64 and also an existing path
                // is treated as base64 bytes.
                if (str.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    return str.GetFileInfoFromDataUri(prefix);
                }
                else if (str.IsBase64ByString())
                {
                    return str.GetBytesFromBase64String().GetFileInfo(prefix);
                }
                else if (Path.Exists(str))
                {
                    // For a path, the content type comes only from the file name's extension; the
                    // file itself is not read.
                    return (Path.GetFileName(str), Path.GetFileName(str).GetContentTypeFromFilename());
                }
                else
                {
                    break;
                }
            default:
                break;
        }

        throw new ArgumentException("参数类型不正确");
    }

    private static (string, string) GetFileInfo(this byte[] bytes, string prefix = "")
    {
        var contentType = bytes.GetContentTypeFromBytes();
        // With prefix "img" the name is "img_" plus the timestamp plus the extension; an empty
        // prefix gives only the timestamp and the extension.
        return (prefix + (string.IsNullOrWhiteSpace(prefix) ? string.Empty : "_") + DateTime.Now.ToString(FILE_NAME_DATE_TIME_FORMAT) + contentType.GetExtensionFromContentType(), contentType);
    }

    private static (string, string) GetFileInfoFromDataUri(this string dataUri, string prefix = "")
    {
        // Takes the text between the first ':' and the first ';' or ',', so
        // "data:image/png;base64,..." gives "image/png". A URI with no ':' before the first ';'
        // or ',' throws IndexOutOfRangeException.
        var contentType = dataUri.Split(';', ',')[0].Split(':')[1];
        return (prefix + (string.IsNullOrWhiteSpace(prefix) ? string.Empty : "_") + DateTime.Now.ToString(FILE_NAME_DATE_TIME_FORMAT) + contentType.GetExtensionFromContentType(), contentType);
    }

    /// <summary>
    /// 更改对象的数据类型。
    /// </summary>
    /// <param name="value">值</param>
    /// <param name="type">类型</param>
    /// <returns>对象</returns>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="InvalidCastException"></exception>
    public static object? ChangeType(this object? value, Type type)
    {
        if (type is null)
        {
            throw new ArgumentNullException(nameof(type));
        }

        // 当值为 null 或者空白字符串时，返回类型的默认值
        if (value is null || (value is string str && string.IsNullOrWhiteSpace(str)))
        {
            // Value types get a boxed zero value, e.g. int gives 0. For int? the result is null,
            // because a default Nullable boxes to null.
            return GetDefaultValue(type);
        }

        // 如果数据类型完全匹配，则不进行转换
        if (type == value.GetType())
        {
            return value;
        }

        // 处理可空类型
        if (Nullable.GetUnderlyingType(type) is Type underlyingType)
        {
            // Blank and null input were already handled above, so "5" converted to int? recurses
            // as int and returns 5.
            return ChangeType(value, underlyingType);
        }

        // 处理枚举类型
        if (type.IsEnum)
        {
            // Strings are trimmed and parsed ignoring case, so " red " matches a member named Red.
            // Numbers are cast through the enum's underlying type, so values that are not defined
            // pass through unchanged.
            return HandleEnumConversion(value, type);
        }

        // 特殊类型单独处理
        if (type == typeof(Guid))
        {
            return HandleGuidConversion(value);
        }
        else if (type == typeof(Version))
        {
            return HandleVersionConversion(value);
        }
        else if (type == typeof(DateTimeOffset))
        {
            return HandleDateTimeOffsetConversion(value);
        }
        else if (type == typeof(TimeSpan))
        {
            return HandleTimeSpanConversion(value);
        }
        else if (type == typeof(bool))
        {
            return HandleBooleanConversion(value);
        }

        // Only IConvertible targets reach Convert.ChangeType. The invariant culture means "3.5"
        // parses as 3.5 whatever the current culture is.
        if (typeof(IConvertible).IsAssignableFrom(type))
        {
            try
            {
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw new InvalidCastException($"无法将值 '{value}' ({value.GetType()}) 转换为类型 {type}", ex);
            }
        }

        // Any other target type, e.g. an array or a custom class, ends up here.
        throw new InvalidCastException($"不支持将类型 {value.GetType()} 转换为 {type}");
    }

    /// <summary>
    /// 更改对象的数据类型
    /// </summary>
    /// <typeparam name="T">转换类型</typeparam>
    /// <param name="value">值</param>
    /// <returns>对象</returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static T? ChangeType<T>(this object? value)
    {
        // Returns default(T) before any conversion, e.g. 0 for int, matching the default-value
        // branch of the non-generic method.
        if (value is null || (value is string str && string.IsNullOrWhiteSpace(str)))
        {
            return default;
        }

        try
        {
            return (T?)ChangeType(value, typeof(T));
        }
        catch (InvalidCastException)
        {
            // Conversion errors that are already InvalidCastException pass through unchanged; any
            // other exception is wrapped below with the value and target type.
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidCastException($"无法将值 '{value}' ({value.GetType()}) 转换为类型 {typeof(T)}", ex);
        }
    }

    #region ChangeType Helper Methods

    private static object? GetDefaultValue(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;

    private static object HandleEnumConversion(object value, Type enumType)
    {
        try
        {
            if (value is string str)
            {
                return Enum.Parse(enumType, str.Trim(), true);
            }
            else if (value.GetType().IsEnum)
            {
                // Enum-to-enum conversion maps by the underlying number, not by the member name.
                return Enum.ToObject(enumType, value);
            }
            else
            {
                return Enum.ToObject(enumType, Convert.ChangeType(value, Enum.GetUnderlyingType(enumType), CultureInfo.InvariantCulture));
            }
        }
        catch (Exception ex)
        {
            throw new InvalidCastException($"无法将值 '{value}' 转换为枚举类型 {enumType}", ex);
        }
    }

    private static object HandleGuidConversion(object value)
    {
        if (value is Guid guid)
        {
            return guid;
        }
        try
        {
            // A byte array must hold 16 bytes; any other value is parsed from its ToString text.
            return value is byte[] bytes ? new Guid(bytes) : new Guid(value.ToString()!);
        }
        catch (Exception ex)
        {
            throw new InvalidCastException($"无法将值 '{value}' 转换为 Guid", ex);
        }
    }

    private static object HandleVersionConversion(object value)
    {
        if (value is Version version)
        {
            return version;
        }
        try
        {
            return new Version(value.ToString()!);
        }
        catch (Exception ex)
        {
            throw new InvalidCastException($"无法将值 '{value}' 转换为 Version", ex);
        }
    }

    private static object HandleDateTimeOffsetConversion(object value)
    {
        if (value is DateTimeOffset dto)
        {
            return dto;
        }
        try
        {
            // A DateTime keeps its own offset only when its Kind is Utc; Local and Unspecified
            // values take the local offset.
            return value is DateTime dateTime ?
                new DateTimeOffset(dateTime) :
                DateTimeOffset.Parse(value.ToString()!, CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            throw new InvalidCastException($"无法将值 '{value}' 转换为 DateTimeOffset", ex);
        }
    }

    private static object HandleTimeSpanConversion(object value)
    {
        if (value is TimeSpan ts)
        {
            return ts;
        }
        try
        {
            return TimeSpan.Parse(value.ToString()!, CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            throw new InvalidCastException($"无法将值 '{value}' 转换为 TimeSpan", ex);
        }
    }

    private static object HandleBooleanConversion(object value)
    {
        // 处理常见的布尔值字符串表示
        if (value is bool boolValue)
        {
            return boolValue;
        }

        // "Yes" gives true and " 0 " gives false. Unknown text such as "maybe" goes to Convert,
        // which throws FormatException, and this method does not wrap it. An int 2 does not match
        // any word, so Convert turns it into true.
        var strValue = value.ToString()?.Trim()?.ToLowerInvariant();
        return strValue switch
        {
            "true" or "yes" or "on" or "1" or "y" => true,
            "false" or "no" or "off" or "0" or "n" => false,
            _ => Convert.ChangeType(value, typeof(bool), CultureInfo.InvariantCulture)
        };
    }

    #endregion ChangeType Helper Methods
}
