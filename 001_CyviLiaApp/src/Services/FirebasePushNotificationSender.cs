/*
 * Sends one push message to a list of devices with one POST per device token to the project's
 * messages:send endpoint. Each request asks GetAccessTokenAsync for a bearer token. That method
 * builds a JWT, signs it with the service account's private key and trades it at the account's
 * token URI. The result is cached under a semaphore until a minute before it expires. The service
 * account file is re-read on every IsConfigured check and every send, so IsConfigured follows the
 * file as it is now. Refusals caused by bad device tokens are skipped, and the first other refusal
 * is thrown after every device has been tried.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CyviLia.App.Models;

namespace CyviLia.App.Services;

/// <summary>
/// Sends through Firebase Cloud Messaging's HTTP v1 API, with an OAuth2 access token obtained from
/// the service account file by the JWT-bearer grant.
/// </summary>
public sealed class FirebasePushNotificationSender : IPushNotificationSender
{
    /// <summary>
    /// One static client is shared by every instance for both token and send requests, and 20
    /// seconds bounds each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string _serviceAccountPath;
    private readonly string _messagesBaseUrl;
    /// <summary>
    /// Guards _accessToken and _accessTokenExpires, so concurrent sends fetch at most one token at
    /// a time.
    /// </summary>
    private readonly SemaphoreSlim _tokenSync = new(1, 1);
    private string? _accessToken;
    private DateTimeOffset _accessTokenExpires;

    public FirebasePushNotificationSender(string? serviceAccountPath = null, string? messagesBaseUrl = null)
    {
        // Without a given path, the file is looked for in the default settings folder.
        _serviceAccountPath = serviceAccountPath ?? Path.Combine(LocalServiceSettingsStore.DefaultDirectory, "firebase-service-account.json");
        // Trimming a trailing slash keeps exactly one slash before /v1 in the built URL.
        _messagesBaseUrl = (messagesBaseUrl ?? "https://fcm.googleapis.com").TrimEnd('/');
    }

    /// <summary>
    /// True only when the file exists, its four fields are non-empty strings and the private key
    /// imports.
    /// </summary>
    public bool IsConfigured => LoadServiceAccount() is not null;

    public async Task SendAsync(PushNotificationMessage message, IReadOnlyList<PushDeviceRegistration> devices, CancellationToken cancellationToken)
    {
        var account = LoadServiceAccount() ?? throw new InvalidOperationException("Firebase servis hesabi fayli tapilmadi.");
        // The project id is escaped so it stays a single path segment.
        var url = $"{_messagesBaseUrl}/v1/projects/{Uri.EscapeDataString(account.ProjectId)}/messages:send";
        HttpRequestException? failure = null;
        foreach (var device in devices)
        {
            // Asked per device; once a token is cached this returns it without a network call
            // until it nears expiry.
            var accessToken = await GetAccessTokenAsync(account, cancellationToken).ConfigureAwait(false);
            var payload = new
            {
                message = new
                {
                    token = device.Token,
                    notification = new { title = message.Title, body = message.Body },
                    data = message.Data ?? new Dictionary<string, string>()
                }
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(payload) };
            request.Headers.Authorization = new("Bearer", accessToken);
            // A network error or cancellation here ends the loop at once; only HTTP error
            // responses are held back.
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                continue;
            }

            var error = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // A token the phone no longer holds, or never a valid one, only loses that device's message.
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.BadRequest
                && (error.Contains("UNREGISTERED") || error.Contains("INVALID_ARGUMENT")))
            {
                continue;
            }

            // Any other refusal is reported after the remaining devices had their turn.
            failure ??= new HttpRequestException($"FCM {(int)response.StatusCode}: {error}", null, response.StatusCode);
        }

        // Only the first held-back failure is thrown, and later ones are not reported.
        if (failure is not null)
        {
            throw failure;
        }
    }

    private async Task<string> GetAccessTokenAsync(ServiceAccount account, CancellationToken cancellationToken)
    {
        await _tokenSync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The expiry check runs under the lock, so callers queued behind a refresh get the new
            // token without fetching again.
            if (_accessToken is not null && DateTimeOffset.UtcNow < _accessTokenExpires)
            {
                return _accessToken;
            }

            // iat and exp are Unix seconds, and exp asks for a token valid for one hour.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var header = Base64Url.EncodeToString("""{"alg":"RS256","typ":"JWT"}"""u8);
            var claims = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
            {
                iss = account.ClientEmail,
                scope = "https://www.googleapis.com/auth/firebase.messaging",
                aud = account.TokenUri,
                iat = now,
                exp = now + 3600
            }));
            using var rsa = RSA.Create();
            rsa.ImportFromPem(account.PrivateKey);
            // The signature covers the ASCII text header.claims, using SHA-256 with PKCS#1 v1.5
            // padding, which is what RS256 names.
            var signature = rsa.SignData(Encoding.ASCII.GetBytes(header + "." + claims), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer",
                ["assertion"] = header + "." + claims + "." + Base64Url.EncodeToString(signature)
            });
            // The token URI is read from the service account file rather than fixed in code.
            using var response = await Http.PostAsync(account.TokenUri, content, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // A refused token request throws out of SendAsync, so the remaining devices are
                // not tried.
                throw new HttpRequestException($"FCM token {(int)response.StatusCode}: {text}", null, response.StatusCode);
            }

            var tokenResponse = JsonSerializer.Deserialize<JsonElement>(text);
            // An expires_in of 3600 keeps this token cached for 3540 seconds, per the line below.
            _accessToken = tokenResponse.GetProperty("access_token").GetString();
            // The token is renewed a minute before it runs out.
            _accessTokenExpires = DateTimeOffset.UtcNow.AddSeconds(tokenResponse.GetProperty("expires_in").GetInt32() - 60);
            return _accessToken!;
        }
        finally
        {
            // Released in finally, so a failed fetch does not leave later senders waiting on the
            // semaphore.
            _tokenSync.Release();
        }
    }

    /// <summary>
    /// Null when the file is missing, lacks a field or holds a key that does not import.
    /// </summary>
    private ServiceAccount? LoadServiceAccount()
    {
        try
        {
            if (!File.Exists(_serviceAccountPath))
            {
                return null;
            }

            var json = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(_serviceAccountPath));
            // GetProperty throws for a missing field, GetString throws for a non-string value, and
            // Field throws for a null or empty one. The catch below turns each of these into null.
            string Field(string name) => json.GetProperty(name).GetString() is { Length: > 0 } value ? value : throw new FormatException(name);
            var account = new ServiceAccount(Field("project_id"), Field("client_email"), Field("private_key"), Field("token_uri"));
            // The key is imported here only to prove that it parses, and the RSA object is then
            // discarded.
            using var rsa = RSA.Create();
            rsa.ImportFromPem(account.PrivateKey);
            return account;
        }
        catch
        {
            // Any failure, including an unreadable file or malformed JSON, counts as not
            // configured.
            return null;
        }
    }

    private sealed record ServiceAccount(string ProjectId, string ClientEmail, string PrivateKey, string TokenUri);
}
