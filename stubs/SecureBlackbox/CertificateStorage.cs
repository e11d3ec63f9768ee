// Stand-in for CertificateStorage and Certificate of the commercial nsoftware SecureBlackbox
// library (not served by NuGet): only the members SignService calls. Open runs the licence check,
// which refuses, so no storage is ever opened.
namespace nsoftware.SecureBlackbox;

public class Certificate
{
}

public class CertificateStorage
{
    public string RuntimeLicense { get; set; } = "";
    public List<Certificate> Certificates { get; } = new();

    public void Open(string storageId)
    {
        LicenseCheck.Check(RuntimeLicense, nameof(CertificateStorage));
    }

    public void Close(bool save)
    {
        Certificates.Clear();
    }
}
