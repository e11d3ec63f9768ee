// Part of the stand-in UIM server: the hub the agent logs in to. Login checks the token that the
// agent's OpenSession sends: "<yyyyMMddHHmm><deviceId>|<activationCode>_<hex HMAC-SHA256>".
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.SignalR;

namespace UimHub;

public class UimSignerHub : Hub
{
    private readonly UimSessions _sessions;
    private readonly IConfiguration _configuration;
    private readonly ILogger<UimSignerHub> _logger;

    public UimSignerHub(UimSessions sessions, IConfiguration configuration, ILogger<UimSignerHub> logger)
    {
        _sessions = sessions;
        _configuration = configuration;
        _logger = logger;
    }

    public string Login(string token)
    {
        var hashSeparator = token.LastIndexOf('_');
        var deviceSeparator = token.IndexOf('|');
        if (hashSeparator < 0 || deviceSeparator < 12 || deviceSeparator > hashSeparator)
            return Refuse("FORMAT", "Geçersiz oturum isteği.");

        var signedPart = token[..hashSeparator];
        var key = _configuration["Uim:HmacKey"] ?? "";
        var expectedHash = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(signedPart)));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expectedHash), Encoding.UTF8.GetBytes(token[(hashSeparator + 1)..])))
            return Refuse("HMAC", "İstek imzası doğrulanamadı.");

        var maxSkew = _configuration.GetValue("Uim:MaxClockSkewMinutes", 5);
        if (!DateTime.TryParseExact(signedPart[..12], "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamp)
            || Math.Abs((DateTime.Now - stamp).TotalMinutes) > maxSkew)
            return Refuse("EXPIRED", "İsteğin süresi geçmiş. Bilgisayarınızın saatini kontrol edin.");

        var deviceId = signedPart[12..deviceSeparator];
        var activationCode = signedPart[(deviceSeparator + 1)..];
        string uniqueId;
        try
        {
            uniqueId = Encoding.UTF8.GetString(Convert.FromBase64String(activationCode)).Split('|')[0];
        }
        catch (FormatException)
        {
            return Refuse("ACTIVATION_CODE", "Aktivasyon kodu çözülemedi.");
        }

        var acceptedIds = _configuration.GetSection("Uim:AcceptedUniqueIds").Get<string[]>() ?? Array.Empty<string>();
        if (!acceptedIds.Contains(uniqueId))
            return Refuse("UNKNOWN_ID", "Aktivasyon kodu tanınmıyor.");

        var sessionId = _sessions.Open(Context.ConnectionId);
        _logger.LogInformation("Login OK. DeviceId={DeviceId} UniqueId={UniqueId} SessionId={SessionId}", deviceId, uniqueId, sessionId);
        return $"OK|{deviceId}|{sessionId}";
    }

    public string SendMessage(string messageType, string message)
    {
        _logger.LogInformation("SendMessage. Type={MessageType} Message={Message}", messageType, message);
        if (messageType == "SignStepTwoResult")
            _sessions.Reply(Context.ConnectionId, message);
        return "OK";
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        _sessions.Close(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    private string Refuse(string code, string message)
    {
        _logger.LogWarning("Login refused. Code={Code}", code);
        return $"ERROR|{code}|{message}";
    }
}
