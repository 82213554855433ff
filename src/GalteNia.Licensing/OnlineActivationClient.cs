using System.Text;
using GalteNia.Core.Common;

namespace GalteNia.Licensing;

/// <summary>
/// Sends an activation request to the activation server and returns the license it issues.
/// The server answers a granted request with the license text, and a refused one with a
/// 4xx status and its reason as plain text.
/// </summary>
public sealed class OnlineActivationClient(HttpClient http, Uri? url = null)
{
    /// <summary>Where requests go unless another address is given.</summary>
    public static readonly Uri DefaultUrl = new("https://zalririo.example/api/galteniapro/activate");

    readonly Uri _url = url ?? DefaultUrl;

    /// <summary>
    /// The license text on success; otherwise "refused: " and the server's message, "server: "
    /// for a server fault, or "offline: " when the server cannot be reached.
    /// </summary>
    public async Task<Result<string>> ActivateAsync(string requestText, CancellationToken ct = default)
    {
        try
        {
            using var content = new StringContent(requestText, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(_url, content, ct).ConfigureAwait(false);
            var body = (await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();
            if (response.IsSuccessStatusCode)
                return Result.Ok(body);
            if ((int)response.StatusCode >= 500)
                return Result.Fail<string>($"server: the activation service is not available ({(int)response.StatusCode})");
            return Result.Fail<string>("refused: " + (body.Length > 0 ? body : response.ReasonPhrase));
        }
        catch (HttpRequestException ex)
        {
            return Result.Fail<string>("offline: could not reach the activation server (" + ex.Message + ")");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return Result.Fail<string>("offline: the activation server did not answer in time");
        }
    }
}
