/*
 * Registers the signed-in account with the launcher backend on a best-effort basis. The
 * constructor builds a client from the BackendBaseUrl setting. EnsureAccountRegisteredAsync then
 * posts the account fields and returns normally on every outcome, including other error statuses.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;

namespace Launcher.Services;

public class BackendAccountService : IBackendAccountService
{
    private readonly HttpClient _httpClient;

    public BackendAccountService()
    {
        var baseUrl = App.SettingsService.Current.BackendBaseUrl.TrimEnd('/');
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(baseUrl + "/")
        };
    }

    public async Task EnsureAccountRegisteredAsync(
        string authUserId,
        string username,
        string? email)
    {
        // Without an id or username no request is sent.
        if (string.IsNullOrWhiteSpace(authUserId) ||
            string.IsNullOrWhiteSpace(username))
        {
            return;
        }

        try
        {
            var response = await _httpClient.PostAsJsonAsync(
                "api/accounts/register",
                new
                {
                    authUserId,
                    username,
                    email
                });

            // Успешная регистрация.
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            // 409 Conflict означает: аккаунт уже существует.
            // Для лаунчера это нормальная ситуация, не баг и не ошибка.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                return;
            }
        }
        catch
        {
            // Если сервер временно недоступен,
            // лаунчер должен продолжить работу.
        }
    }
}
