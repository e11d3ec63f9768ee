// Stand-in for the UIM remote-signing server (the vendor's SignalR hub), which cannot be had here.
// Start: dotnet run --project stubs/UimHub -- --urls http://127.0.0.1:5080
UimHub.UimHubServer.Create(args).Run();
