/*
 * Resolves a view for a view model by replacing every "ViewModel" in its full type name with
 * "View" and creating that type; Match limits this to ViewModelBase instances.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using PeltaDor.Agent.Tray.ViewModels;

namespace PeltaDor.Agent.Tray;

public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        // For example, PeltaDor.Agent.Tray.ViewModels.MainWindowViewModel becomes
        // PeltaDor.Agent.Tray.Views.MainWindowView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // Type.GetType with a name lacking an assembly searches only the calling assembly and core
        // library.
        var type = Type.GetType(name);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }

        // An unresolved name yields a visible placeholder instead of an exception.
        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
