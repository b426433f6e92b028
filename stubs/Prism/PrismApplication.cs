// Stands in for Prism's PrismApplication (Prism.Unity): builds the container, registers, shows the shell.
using System.Windows;
using Prism.Ioc;

namespace Prism.Unity;

public abstract class PrismApplication : Application
{
    public IContainerProvider Container { get; private set; } = null!;

    protected abstract Window CreateShell();

    protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var container = new UnityContainerExtension();
        Container = container;
        RegisterTypes(container);
        MainWindow = CreateShell();
        MainWindow.Show();
    }
}
