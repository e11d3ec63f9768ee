/*
 * Signs a base64 state string with a key held on a PKCS#11 token, using SecureBlackbox's DCAuth
 * component and key credentials from an earlier step. SignStepTwo builds a pkcs11 storage path
 * from library, slot and PIN. It then either loads one certificate from that storage by index and
 * hands it to DCAuth, or hands DCAuth the path itself. Selected DCAuth error codes become
 * ApplicationException messages, and the opened storage is closed only after ProcessRequest has
 * run. ValidatePin performs a length check only.
 */
using nsoftware.SecureBlackbox;
using Serilog;

namespace PeltaDor.Agent.Core.Services;

/// <summary>
/// Its properties line up with SignStepTwo's parameters (key id, secret, state, PKCS#11 library,
/// slot, PIN), alongside further device and certificate settings.
/// </summary>
public class UimSignerAppSignRequest
{
    public string? SignStepOneResult_KeyID { get; set; }
    public string? SignStepOneResult_KeySecret { get; set; }
    public string? SignStepOneResult_State { get; set; }
    public string? UimSetting_CertificateCitizenshipNo { get; set; }
    public string? UimSetting_ComputerName { get; set; }
    public string? UimSetting_DeviceId { get; set; }
    public Guid UimSetting_UniqueId { get; set; }
    public string? UimSetting_CertificateData { get; set; }
    public string? UimSetting_PkcsLibrary { get; set; }
    public int UimSetting_Slot { get; set; }
    public string? UimPin { get; set; }
}

public class UimSignerAppSignResult
{
    public string? StepTwoResult { get; set; }
    public string? Error { get; set; }
}

public class SignService
{
    private readonly SbbService _sbbService;

    public SignService(SbbService sbbService)
    {
        _sbbService = sbbService;
    }

    /// <summary>
    /// Rejects a null or empty PIN and any PIN shorter than four characters: "123" gives false,
    /// "1234" gives true.
    /// </summary>
    public bool ValidatePin(string certificateSerialNumber, string pin)
    {
        try
        {
            if (string.IsNullOrEmpty(pin) || pin.Length < 4)
                return false;

            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SignService. ValidatePin. Error validating PIN");
            return false;
        }
    }

    /// <summary>
    /// Returns DCAuth's Output after ProcessRequest. A certificateIndex that is null, 0 or negative
    /// skips certificate lookup. For index 2 the storage must hold at least 3 certificates;
    /// otherwise cert stays null and the StorageId branch is used instead.
    /// </summary>
    public string SignStepTwo(string keyId, string keySecret, string state, string pkcsLibrary, int slot, string pin, int? certificateIndex = null)
    {
        // Construct the PKCS#11 storage path using the actual device information
        string pkcsStoragePath = $"pkcs11://user:{pin}@/{pkcsLibrary}?slot={slot}&deepkeylookup=1";

        Certificate? cert = null;
        CertificateStorage? storage = null;
        
        // If a specific certificate index is provided, load that certificate
        if (certificateIndex.HasValue && certificateIndex.Value > 0)
        {
            try
            {
                storage = new CertificateStorage()
                {
                    RuntimeLicense = "YOUR_SECUREBLACKBOX_RUNTIME_LICENSE"
                };
                storage.Open(pkcsStoragePath);
                int count = storage.Certificates.Count;
                if (count >= certificateIndex + 1)
                    cert = storage.Certificates[certificateIndex.Value];
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SignStepTwo. Create DCAuth.");
                throw;
            }
        }


        DCAuth dcauthobj;
        if (cert != null)
        {
            dcauthobj = new DCAuth()
            {
                RuntimeLicense = "YOUR_SECUREBLACKBOX_RUNTIME_LICENSE",
                KeyId = keyId,
                KeySecret = keySecret,
                Input = state,
                InputEncoding = DCAuthInputEncodings.ieBase64,
                SigningCertificate = cert
            };
        }
        else
        {
            dcauthobj = new DCAuth()
            {
                RuntimeLicense = "YOUR_SECUREBLACKBOX_RUNTIME_LICENSE",
                KeyId = keyId,
                KeySecret = keySecret,
                StorageId = pkcsStoragePath,
                Input = state,
                InputEncoding = DCAuthInputEncodings.ieBase64
            };
        }

        try
        {
            dcauthobj.ProcessRequest();
        }
        catch (SecureBlackboxDCAuthException ex)
        {
            // The codes 160, 164 and 17825797 become an ApplicationException carrying
            // INCORRECT_PIN, PIN_BLOCKED and NO_SLOT respectively; any other DCAuth error is
            // rethrown unchanged.
            if (ex.Code == 160)
                throw new ApplicationException("INCORRECT_PIN");
            else if (ex.Code == 164)
                throw new ApplicationException("PIN_BLOCKED");
            else if (ex.Code == 17825797)
                throw new ApplicationException("NO_SLOT");
            else
                throw;
        }
        finally
        {
            // The storage stays open through ProcessRequest, which uses the certificate loaded
            // from it, and is closed here whether signing succeeded or threw.
            if (storage != null)
                storage.Close(false);
        }

        return dcauthobj.Output;
    }
}
