/*
 * Talks to three remote auth functions over HTTP and opens the browser login page. The functions
 * exchange a login code, check a stored session token and revoke a token. All requests share one
 * HttpClient with a ten-second timeout. Transport and parse failures become a failed result
 * instead of an exception, so callers only inspect Ok and Reason. Exchange and validate return the
 * parsed body whatever the status code, while revoke first requires a success status.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;

namespace Launcher.Services;

public class AuthService : IAuthService
{
    private const string LoginUrl = "https://portal.example/?launcher=connect";
    private readonly string _exchangeUrl;
    private readonly string _validateSessionUrl;
    private readonly string _revokeSessionUrl;

    /// <summary>
    /// A request that runs past ten seconds throws, and the catch blocks below turn it into
    /// network_error, or false for revoke.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// The three function URLs are built from the functions' base address.
    /// </summary>
    public AuthService(string functionsBaseUrl = "https://auth.example/functions/v1")
    {
        _exchangeUrl = functionsBaseUrl + "/exchange-launcher-code";
        _validateSessionUrl = functionsBaseUrl + "/validate-launcher-session";
        _revokeSessionUrl = functionsBaseUrl + "/revoke-launcher-session";
    }

    public void OpenLoginPage()
    {
        // UseShellExecute makes the OS open the URL with the default browser instead of trying to
        // run it as a program.
        Process.Start(new ProcessStartInfo
        {
            FileName = LoginUrl,
            UseShellExecute = true
        });
    }

    public async Task<LauncherAuthResponse> ExchangeCodeAsync(string code)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync(_exchangeUrl, new
            {
                code
            });

            // The status code is not checked, so an error response with a JSON body is returned as
            // parsed. A JSON null body becomes server_error, while a non-JSON body throws and
            // becomes network_error.
            var result = await response.Content.ReadFromJsonAsync<LauncherAuthResponse>();

            return result ?? new LauncherAuthResponse
            {
                Ok = false,
                Reason = "server_error"
            };
        }
        catch
        {
            return new LauncherAuthResponse
            {
                Ok = false,
                Reason = "network_error"
            };
        }
    }
    
    public async Task<LauncherAuthResponse> ValidateSessionAsync(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return new LauncherAuthResponse
            {
                Ok = false,
                Reason = "invalid_session"
            };
        }

        try
        {
            var response = await _httpClient.PostAsJsonAsync(_validateSessionUrl, new
            {
                session_token = token
            });

            var result = await response.Content.ReadFromJsonAsync<LauncherAuthResponse>();

            return result ?? new LauncherAuthResponse
            {
                Ok = false,
                Reason = "server_error"
            };
        }
        catch
        {
            return new LauncherAuthResponse
            {
                Ok = false,
                Reason = "network_error"
            };
        }
    }

    public async Task<bool> RevokeSessionAsync(string token)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                // An empty token has nothing to revoke, so it counts as success without a request.
                return true;
            }

            var response = await _httpClient.PostAsJsonAsync(_revokeSessionUrl, new
            {
                session_token = token
            });

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var result = await response.Content.ReadFromJsonAsync<LauncherSimpleResponse>();

            // A null body yields false, just like an explicit Ok of false.
            return result?.Ok ?? false;
        }
        catch
        {
            return false;
        }
    }
}
