// Stand-in for DCAuth of the commercial nsoftware SecureBlackbox library (not served by NuGet):
// only the members SignService calls. ProcessRequest runs the licence check, which refuses.
namespace nsoftware.SecureBlackbox;

public enum DCAuthInputEncodings
{
    ieDefault,
    ieBase64
}

public class SecureBlackboxDCAuthException : Exception
{
    public SecureBlackboxDCAuthException(int code, string message) : base(message)
    {
        Code = code;
    }

    public int Code { get; }
}

public class DCAuth
{
    public string RuntimeLicense { get; set; } = "";
    public string KeyId { get; set; } = "";
    public string KeySecret { get; set; } = "";
    public string StorageId { get; set; } = "";
    public string Input { get; set; } = "";
    public DCAuthInputEncodings InputEncoding { get; set; }
    public Certificate? SigningCertificate { get; set; }
    public string Output { get; private set; } = "";

    public void ProcessRequest()
    {
        LicenseCheck.Check(RuntimeLicense, nameof(DCAuth));
    }
}
