/*
 * Keeps an activation code in a uim.dat file under the local application data folder and reports
 * whether the UIM connection is active. The code decodes to '|'-separated fields: the first is a
 * unique id and the last must be an absolute URI. ActivateUimAsync runs CheckUim with the code and
 * saves the file only when IsUimActive is true afterwards; DeactivateUimAsync deletes the file and
 * clears the flag. Both publish their outcome through UimStatusChanged, whose status text is
 * derived from the flag and from whether the file exists.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using PeltaDor.Agent.Shared;
using Serilog;

namespace PeltaDor.Agent.Core.Services;

public partial class UimService
{
    private readonly string _uimFilePath;
    private readonly SignalRClient _signalRClient;

    public event EventHandler<UimOperationEventArgs>? UimStatusChanged;

    /// <summary>
    /// ActivateUimAsync reads this right after awaiting CheckUim and takes its outcome from it; in
    /// this file, CheckAndConnectToUim and DeactivateUimAsync can set it to false.
    /// </summary>
    public bool IsUimActive { get; private set; } = false;

    public UimService(SignalRClient signalRClient)
    {
        string appDataFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ONAYLARIM");
        _uimFilePath = Path.Combine(appDataFolderPath, "uim.dat");
        _signalRClient = signalRClient;
    }

    /// <summary>
    /// Runs only on Windows NT platforms; elsewhere IsUimActive keeps its current value. A missing,
    /// empty or unreadable file sets the flag to false without attempting a connection.
    /// </summary>
    public async Task CheckAndConnectToUim()
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            var uimFile = CheckUimFile();
            if (!string.IsNullOrWhiteSpace(uimFile))
            {
                await this.CheckUim(uimFile);
            }
            else
            {
                this.IsUimActive = false;
            }
        }
    }

    /// <summary>
    /// Returns the file's full text, or an empty string when the file is absent or reading throws,
    /// so callers cannot tell a missing file from a read error.
    /// </summary>
    public string CheckUimFile()
    {
        try
        {
            Log.Information("CheckUimFile. Onaylarim AppData folder exists.");

            if (File.Exists(_uimFilePath))
            {
                Log.Information("CheckUimFile. Uim file exists.");
                return File.ReadAllText(_uimFilePath);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "CheckUimFile. Cannot read uimFilePath file");
            return string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Base64-decodes the code, reads it as UTF-8 and splits it on '|'. For decoded text abc|X,
    /// uniqueId is abc and apiAddress is X, and the method returns true only if X is an absolute,
    /// well-formed URI. With a single field, both outputs are that same field. Invalid base64 is
    /// caught and returns false with both outputs still empty; a URI failure returns false with
    /// them already filled.
    /// </summary>
    private bool GetUniqueIdAndApiAddress(string activationCode, out string uniqueId, out string apiAddress)
    {
        uniqueId = "";
        apiAddress = "";

        try
        {
            // activation code base64 decode
            if (!string.IsNullOrWhiteSpace(activationCode))
            {
                var decodedActivationCode = Convert.FromBase64String(activationCode);
                var activationCodeFields = System.Text.UTF8Encoding.UTF8.GetString(decodedActivationCode).Split("|");

                uniqueId = activationCodeFields.First();
                apiAddress = activationCodeFields.Last();
                if (Uri.IsWellFormedUriString(apiAddress, UriKind.Absolute))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Cannot get FromBase64String");
            return false;
        }

        return false;
    }

    public async Task<(bool Success, string Message)> ActivateUimAsync(string activationCode)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(activationCode))
            {
                return (false, "Aktivasyon kodu boş olamaz.");
            }

            // When the saved code matches, an active result is reported as already active and the
            // file is not rewritten. An inactive result falls through, and CheckUim runs a second
            // time with the same code.
            var uimCode = CheckUimFile();
            if (!string.IsNullOrWhiteSpace(uimCode) && uimCode == activationCode)
            {
                // Wait for UIM to connect
                await CheckUim(activationCode);

                if (IsUimActive)
                {
                    RaiseUimStatusChanged(UimOperationType.Activate, true, "UIM zaten aktif.", IsUimActive);
                    return (true, "UIM zaten aktif.");
                }
            }

            // Wait for UIM to connect
            await CheckUim(activationCode);

            if (IsUimActive)
            {
                // The file is written only after a successful check, so a failing code never
                // replaces a saved one. If saving throws, the catch below reports failure even
                // though the check succeeded.
                SaveUimFile(activationCode);

                RaiseUimStatusChanged(UimOperationType.Activate, true, "UIM başarıyla aktive edildi.", IsUimActive);
                return (true, "UIM başarıyla aktive edildi.");
            }
            else
            {
                RaiseUimStatusChanged(UimOperationType.Activate, false, "UIM aktivasyonu başarısız.", IsUimActive);
                return (false, "UIM aktivasyonu başarısız. Aktivasyon kodunu ve internet bağlantınızı kontrol edin.");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "UIM activation error");
            var errorMessage = "UIM aktivasyonu sırasında hata oluştu.";
            RaiseUimStatusChanged(UimOperationType.Activate, false, errorMessage, false);
            return (false, errorMessage);
        }
    }

    /// <summary>
    /// Removes the saved code before clearing the flag. If deletion throws, IsUimActive is left
    /// unchanged and the failure event carries its current value.
    /// </summary>
    public async Task<(bool Success, string Message)> DeactivateUimAsync()
    {
        try
        {
            // Delete UIM file
            DeleteUimFile();

            IsUimActive = false;

            RaiseUimStatusChanged(UimOperationType.Deactivate, true, "UIM deaktive edildi.", IsUimActive);
            await Task.CompletedTask;
            return (true, "UIM başarıyla deaktive edildi.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "UIM deactivation error");
            var errorMessage = "UIM deaktivasyonu sırasında hata oluştu.";
            RaiseUimStatusChanged(UimOperationType.Deactivate, false, errorMessage, IsUimActive);
            return (false, errorMessage);
        }
    }

    public string GetUimActivationCode()
    {
        try
        {
            return CheckUimFile();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error getting UIM activation code");
            return "";
        }
    }

    /// <summary>
    /// Distinguishes three states: flag set; file present but flag clear; no file at all.
    /// </summary>
    public string GetUimStatusText()
    {
        if (IsUimActive)
            return "Aktif";
        else if (File.Exists(_uimFilePath))
            return "Pasif";
        else
            return "Kurulmamış";
    }

    public void DeleteUimFile()
    {
        try
        {
            if (File.Exists(_uimFilePath))
            {
                File.Delete(_uimFilePath);
                Log.Information("UIM file deleted successfully");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error deleting UIM file");
            throw;
        }
    }

    /// <summary>
    /// GetUimApiUrl and GetUimUniqueId both re-read and re-decode the file on every call. Each
    /// returns an empty string when the file is missing or fails to parse.
    /// </summary>
    public string GetUimApiUrl()
    {
        try
        {
            var activationCode = GetUimActivationCode();
            if (string.IsNullOrWhiteSpace(activationCode))
                return "";

            if (GetUniqueIdAndApiAddress(activationCode, out string uniqueId, out string apiAddress))
            {
                return apiAddress;
            }
            else
            {
                return "";
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error getting UIM API URL");
            return "";
        }
    }

    public string GetUimUniqueId()
    {
        try
        {
            var activationCode = GetUimActivationCode();
            if (string.IsNullOrWhiteSpace(activationCode))
                return "";

            if (GetUniqueIdAndApiAddress(activationCode, out string uniqueId, out string apiAddress))
            {
                return uniqueId;
            }
            else
            {
                return "";
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error getting UIM Unique ID");
            return "";
        }
    }

    /// <summary>
    /// Creates the ONAYLARIM folder if needed and overwrites any previous code. Errors are logged
    /// and rethrown so that ActivateUimAsync can report them.
    /// </summary>
    private void SaveUimFile(string activationCode)
    {
        try
        {
            // Ensure directory exists
            var directory = Path.GetDirectoryName(_uimFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(_uimFilePath, activationCode);
            Log.Information("UIM file saved successfully");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error saving UIM file");
            throw;
        }
    }

    /// <summary>
    /// IsActive is supplied by the caller, but StatusText is recomputed from the current flag and
    /// file when the event is raised. Raising after the file is saved or deleted therefore makes
    /// the text reflect that change.
    /// </summary>
    private void RaiseUimStatusChanged(UimOperationType operationType, bool success, string message, bool? isActive)
    {
        UimStatusChanged?.Invoke(this, new UimOperationEventArgs
        {
            OperationType = operationType,
            Success = success,
            Message = message,
            IsActive = isActive,
            StatusText = GetUimStatusText()
        });
    }
}
