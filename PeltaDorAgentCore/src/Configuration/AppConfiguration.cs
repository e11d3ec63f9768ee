/*
 * Holds the agent's fixed settings: local listening endpoints and TLS options, the remote SignalR
 * hub address, a required hosts-file entry, and logging locations. It also offers a helper that
 * loads a PFX certificate embedded as a manifest resource and opens it with a caller-supplied
 * password.
 */
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace PeltaDor.Agent.Core.Configuration;

public static class AppConfiguration
{
    public static X509Certificate2 GetEmbeddedSslCertificate(string password)
    {
        // GetCallingAssembly resolves to the assembly whose code called this method, so the
        // resource must be embedded there under this exact logical name; when it is absent the
        // stream is null and the next check throws.
        using var stream = Assembly.GetCallingAssembly().GetManifestResourceStream("SslCertificate.pfx");
        if (stream == null)
            throw new FileNotFoundException("Embedded SSL certificate not found. Logical name: SslCertificate.pfx");
        byte[] data = new byte[stream.Length];
        _ = stream.Read(data, 0, data.Length);
        Console.WriteLine("[DEBUG] SSL Certificate password: '***'");
        Console.WriteLine($"[DEBUG] Certificate bytes length: {data.Length}");
        // MachineKeySet stores the private key in the machine key store rather than the current
        // user's profile.
        return new X509Certificate2(data, password, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet);
    }
    
    public static class Endpoints
    {
        public const int Port = 8099;
        public const string HttpUrl = "http://localhost:8099";
        public const string HttpsUrl = "https://localhost:8099";
        /// <summary>
        /// HTTP and HTTPS share port 8099; this form joins both URLs with a semicolon.
        /// </summary>
        public const string CombinedUrls = "http://localhost:8099;https://localhost:8099";
        
        // SSL/TLS Configuration
        public const string SslCertificatePath = "Assets/localsigner.signer-vendor.example.2026.pfx";
        public static string SslCertificatePassword = "<SSL_CERTIFICATE_PASSWORD>";
        public const int SslStartTimeoutSeconds = 10;
        public const bool TryHttpsFirst = true;
    }

    public static class SignalR
    {
        public const string HubUrl = "https://uim.signer-vendor.example/uimHub";
        public const int ReconnectIntervalSeconds = 30;          
    }
    
    public static class HostsFile
    {
        public const string HostsFilePath = @"C:\Windows\System32\drivers\etc\hosts";
        /// <summary>
        /// Maps the local-signer host name to loopback so it resolves to this machine.
        /// </summary>
        public static readonly string[] RequiredEntries = { "127.0.0.1 localsigner.signer-vendor.example" };
    }
    
    public static class Logging
    {
        public const string LogDirectory = @"C:\ProgramData\PeltaDor\Logs";
        public const string LogFilePattern = "peltador-service-.log";
        public const string EventLogSource = "PeltaDor Service";
        public const string EventLogName = "Application";
    }
}
