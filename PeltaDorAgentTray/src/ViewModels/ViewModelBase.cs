/*
 * Base for view models, giving property-change notification and an overridable Dispose.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PeltaDor.Agent.Tray.ViewModels;

public class ViewModelBase : ObservableObject, IDisposable
{
    public virtual void Dispose()
    {
    }
}
