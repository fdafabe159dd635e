namespace VelraTro.Model;

/// <summary>
/// 作用域生命周期标记接口
/// </summary>
public interface IScoped
{
}
