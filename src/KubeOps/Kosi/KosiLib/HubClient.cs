/*
 * Talks to the hub server over HTTP using blocking calls, and builds each address from the base
 * URL plus an api path with the hub, name and version segments URL-escaped. Login stores the
 * returned token in tokenFile. List, Push and Remove send that token as a Bearer header through
 * Send and fail before any request when there is no token file, while Search and Pull go out
 * without it. Json turns 401 and other failure statuses into AppException and parses the body
 * otherwise.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace KubeOps.Kosi.KosiLib;

/// <summary>
/// Client of the package hub server; the login token is kept in a file.
/// </summary>
public class HubClient
{
    private readonly string url;
    private readonly string tokenFile;
    private readonly HttpClient http;

    public HubClient(string url, string tokenFile, bool proxy)
    {
        this.url = url.TrimEnd('/') + "/";
        this.tokenFile = tokenFile;
        http = new HttpClient(new HttpClientHandler { UseProxy = proxy });
    }

    /// <summary>
    /// The file is read on every access, so a token written or deleted by another HubClient on the
    /// same file is seen at once.
    /// </summary>
    public string? Token => File.Exists(tokenFile) ? File.ReadAllText(tokenFile) : null;

    public void Login(string username, string password)
    {
        var response = http.PostAsJsonAsync(url + "api/login", new { username, password }).Result;
        // The 401 is checked before Json, so a failed login reports bad credentials rather than an
        // expired session.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new System.Security.Authentication.InvalidCredentialException("Login failed: wrong username or password.");
        }

        var answer = Json(response);
        Directory.CreateDirectory(Path.GetDirectoryName(tokenFile)!);
        File.WriteAllText(tokenFile, answer.GetProperty("token").GetString());
    }

    public JsonElement Search(string hub, string filter)
    {
        return Json(http.GetAsync(PackagesUrl(hub) + "?filter=" + Uri.EscapeDataString(filter)).Result);
    }

    public JsonElement List()
    {
        return Json(Send(HttpMethod.Get, url + "api/packages", null));
    }

    public void Push(string hub, string name, string version, byte[] package)
    {
        Json(Send(HttpMethod.Put, PackageUrl(hub, name, version), new ByteArrayContent(package)));
    }

    public byte[] Pull(string hub, string name, string version)
    {
        var response = http.GetAsync(PackageUrl(hub, name, version)).Result;
        // The body is read as raw bytes, not JSON, so 404 is checked here and other failures are
        // left to EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new AppException(1000, $"Package {name}:{version} not found in hub {hub}.");
        }

        return response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync().Result;
    }

    public void Remove(string hub, string name, string version)
    {
        var response = Send(HttpMethod.Delete, PackageUrl(hub, name, version), null);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new AppException(1000, $"Package {name}:{version} not found in hub {hub}.");
        }

        Json(response);
    }

    private HttpResponseMessage Send(HttpMethod method, string address, HttpContent? content)
    {
        var token = Token ?? throw new AppException(1000, "Nobody is logged in. Please use kosi login first.");
        var request = new HttpRequestMessage(method, address) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return http.Send(request);
    }

    private string PackagesUrl(string hub) => url + "api/hubs/" + Uri.EscapeDataString(hub) + "/packages";

    private string PackageUrl(string hub, string name, string version) =>
        PackagesUrl(hub) + "/" + Uri.EscapeDataString(name) + "/" + Uri.EscapeDataString(version);

    private static JsonElement Json(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new AppException(1000, "The hub refused the request: not logged in or the login has expired.");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new AppException(1000, $"The hub answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        }

        var text = response.Content.ReadAsStringAsync().Result;
        // An empty body gives a default JsonElement whose ValueKind is Undefined; Push and Remove
        // ignore the result.
        return string.IsNullOrEmpty(text) ? default : JsonDocument.Parse(text).RootElement;
    }
}
