// Stand-in for the UIM remote-signing server (the vendor's SignalR hub), which cannot be had here.
// The hub is at /uimHub; POST /sign hands a signing request to the logged-in agent and returns
// the agent's reply.
using Microsoft.AspNetCore.SignalR;

namespace UimHub;

public static class UimHubServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<UimSessions>();

        var app = builder.Build();
        app.MapHub<UimSignerHub>("/uimHub");
        app.MapPost("/sign", async (HttpRequest request, UimSessions sessions, IHubContext<UimSignerHub> hub) =>
        {
            using var reader = new StreamReader(request.Body);
            var body = await reader.ReadToEndAsync();

            var session = sessions.Latest();
            if (session == null)
                return Results.Problem("Oturum açmış bir ajan yok.", statusCode: StatusCodes.Status404NotFound);

            var reply = sessions.WaitForReply(session.Value.ConnectionId);
            await hub.Clients.Client(session.Value.ConnectionId)
                .SendAsync("ReceiveMessage", session.Value.SessionId.ToString(), "SignStepTwo", body);

            var timeout = TimeSpan.FromSeconds(app.Configuration.GetValue("Uim:ReplyTimeoutSeconds", 30));
            if (await Task.WhenAny(reply, Task.Delay(timeout)) != reply)
                return Results.Problem("Ajan yanıt vermedi.", statusCode: StatusCodes.Status504GatewayTimeout);

            return Results.Text(await reply, "application/json");
        });
        return app;
    }
}
