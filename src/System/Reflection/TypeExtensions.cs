using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace System.Reflection;

/// <summary>
/// 类型扩展类
/// </summary>
internal static class TypeExtensions
{
    /// <summary>
    /// 简单类型集合
    /// </summary>
    private static readonly IList<Type> _simpleTypes;

    /// <summary>
    /// 是否为简单类型
    /// </summary>
    /// <param name="type">类型</param>
    /// <returns>真假</returns>
    public static bool IsSimpleType(this Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;

        // Only the listed types and enums count as simple; a user struct is read as JSON.
        return _simpleTypes.Contains(type) || type.IsEnum;
    }

    /// <summary>
    /// 静态构造函数
    /// </summary>
    static TypeExtensions()
    {
        // Must equal the number of assignments below; SetCount fills the list with nulls, and any
        // slot left unset would stay null.
        const int capacity = 19;
        List<Type> types = new List<Type>(capacity);

        // 设置列表容量
        CollectionsMarshal.SetCount(types, capacity);
        Span<Type> typeSpan = CollectionsMarshal.AsSpan(types);

        // 填充元素
        int i = 0;
        typeSpan[i++] = typeof(byte);
        typeSpan[i++] = typeof(sbyte);
        typeSpan[i++] = typeof(short);
        typeSpan[i++] = typeof(ushort);
        typeSpan[i++] = typeof(int);
        typeSpan[i++] = typeof(uint);
        typeSpan[i++] = typeof(long);
        typeSpan[i++] = typeof(ulong);
        typeSpan[i++] = typeof(float);
        typeSpan[i++] = typeof(double);
        typeSpan[i++] = typeof(decimal);
        typeSpan[i++] = typeof(bool);
        typeSpan[i++] = typeof(string);
        typeSpan[i++] = typeof(char);
        typeSpan[i++] = typeof(Guid);
        typeSpan[i++] = typeof(DateTime);
        typeSpan[i++] = typeof(TimeSpan);
        typeSpan[i++] = typeof(DateTimeOffset);
        typeSpan[i++] = typeof(byte[]);
        _simpleTypes = types;
    }
}
