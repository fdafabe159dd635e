/*
 * Declares a client contract that resolves services by type, in two lookup methods.
 */
using VelraTro.Model;

namespace VelraTro.Http.Client
{
    public interface IClient : IScoped, IDependency
    {
        T GetRequiredService<T>();

        T GetService<T>();
    }
}
