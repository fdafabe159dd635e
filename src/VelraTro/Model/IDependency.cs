namespace VelraTro.Model;

/// <summary>
/// 依赖注入标记接口
/// </summary>
public interface IDependency
{
}
