// Stands in for Prism's DelegateCommand: an ICommand over an Action.
using System;
using System.Windows.Input;

namespace Prism.Commands;

public class DelegateCommand : ICommand
{
    private readonly Action execute;

    public DelegateCommand(Action execute)
    {
        this.execute = execute;
    }

    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute();
}
