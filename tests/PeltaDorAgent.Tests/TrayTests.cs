/*
 * Drives the tray's Avalonia UI on the headless platform, and the update view model against local
 * HTTP endpoints. The window test shows panels through the main view model and pumps the UI
 * dispatcher so the visual tree catches up. It then checks that closing only hides the window and
 * that Exit closes every window. The update test covers an empty URL, an unreachable port and a
 * download cancelled halfway.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using PeltaDor.Agent.Tray;
using PeltaDor.Agent.Tray.ViewModels;
using PeltaDor.Agent.Tray.Views;

namespace PeltaDorAgent.Tests;

public class TrayTests
{
    [Fact]
    public void MainWindowShowsItsPanelsAndHidesOnClose()
    {
        // The tray's App on a desktop lifetime, as its Program starts it, on the headless platform.
        var desktop = new ClassicDesktopStyleApplicationLifetime { Args = Array.Empty<string>() };
        // Setup does not run the lifetime's main loop, so the test drives queued UI work itself
        // with RunJobs.
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithLifetime(desktop);
        var app = (App)Application.Current!;
        var window = Assert.IsType<MainWindow>(desktop.MainWindow);
        var viewModel = Assert.IsType<MainWindowViewModel>(window.DataContext);
        var applicationViewModel = Assert.IsType<ApplicationViewModel>(app.DataContext);
        try
        {
            window.Show();
            viewModel.ShowUimPanelCommand.Execute(null);
            viewModel.ShowUpdatePanel();
            // Runs pending UI jobs so the panel switches reach the visual tree before it is
            // searched.
            Dispatcher.UIThread.RunJobs();

            var uimPanel = window.GetVisualDescendants().OfType<UimPanel>().Single();
            Assert.True(uimPanel.IsEffectivelyVisible);
            // No Core is running, so the status text stays at its initial value.
            Assert.Equal("Durum kontrol ediliyor...", uimPanel.FindControl<TextBlock>("UimStatusTextBlock")!.Text);
            viewModel.UimPanelViewModel!.ActivateUimCommand.Execute(null);
            // With no code entered, the view model refuses activation with a message and sends
            // nothing.
            Assert.Equal("Aktivasyon kodu boş olamaz.", viewModel.UimPanelViewModel.StatusMessage);
            var updatePanel = window.GetVisualDescendants().OfType<UpdateAvailablePanel>().Single();
            Assert.True(updatePanel.IsEffectivelyVisible);
            Assert.Contains(updatePanel.GetVisualDescendants().OfType<Button>(), b => (string?)b.Content == "Güncelle");

            window.Close();
            Dispatcher.UIThread.RunJobs();
            // Closing hides the window instead of destroying it, which is why Show can bring the
            // same window back.
            Assert.False(window.IsVisible);
            applicationViewModel.Show();
            Assert.True(window.IsVisible);
            applicationViewModel.Hide();
            Assert.False(window.IsVisible);
            // Hide keeps the window in the lifetime's list; only Exit removes it.
            Assert.NotEmpty(desktop.Windows);
            applicationViewModel.Exit();
            Assert.Empty(desktop.Windows);
        }
        finally
        {
            // App created its own NamedPipeClient, and nothing else in this test releases it.
            App.GetNamedPipeClient()!.Dispose();
        }
    }

    [Fact]
    public async Task UpdateWithoutUrlWithAFailingUrlOrWhenCancelledSaysSo()
    {
        // An empty URL is refused before any request is made.
        var viewModel = new UpdateAvailableViewModel { DownloadUrl = "" };
        await viewModel.Update();
        Assert.Equal("İndirme URL'si bulunamadı.", viewModel.StatusMessage);

        // Port 1 on loopback normally has no listener, so the connection fails.
        viewModel.DownloadUrl = "http://127.0.0.1:1/agent.msi";
        await viewModel.Update();
        Assert.Equal("İndirme başarısız oldu.", viewModel.StatusMessage);
        Assert.False(viewModel.IsDownloading);

        // Cancelled mid-download: the rest of the file arrives after the cancel, and no installer starts.
        var rest = new TaskCompletionSource();
        // Port 0 lets the OS choose a free port, and server.Urls gives the actual address after
        // start.
        await using var server = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
        server.MapGet("/agent.msi", async (HttpContext context) =>
        {
            // The response declares 2 bytes but sends only 1, so the client reports 50% and then
            // waits until rest is completed.
            context.Response.ContentLength = 2;
            await context.Response.Body.WriteAsync(new byte[1]);
            await context.Response.Body.FlushAsync();
            await rest.Task;
            await context.Response.Body.WriteAsync(new byte[1]);
        });
        await server.StartAsync();
        viewModel.DownloadUrl = server.Urls.First() + "/agent.msi";
        var update = viewModel.Update();
        var deadline = DateTime.UtcNow.AddSeconds(20);
        // Waits for the halfway progress text, the single byte out of two.
        while (viewModel.StatusMessage != "İndiriliyor... %50" && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        // Cancel comes first, then the last byte is released. The download would otherwise
        // complete, so the cancelled status shows that the cancel was honoured.
        viewModel.Cancel();
        rest.SetResult();
        await update;
        Assert.Equal("İndirme iptal edildi.", viewModel.StatusMessage);
        Assert.False(viewModel.IsDownloading);
    }
}
