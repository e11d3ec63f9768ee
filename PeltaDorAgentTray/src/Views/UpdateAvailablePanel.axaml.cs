using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PeltaDor.Agent.Tray.Views;

/// <summary>
/// Shows an UpdateAvailableViewModel: its status, the download progress and the update and cancel
/// buttons.
/// </summary>
public class UpdateAvailablePanel : UserControl
{
    public UpdateAvailablePanel()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
