// Stands in for Prism's IContainerProvider.
namespace Prism.Ioc;

public interface IContainerProvider
{
    T Resolve<T>();
}
