namespace MelreVio;

internal static class PublicMessageTransport
{
    /// <summary>
    /// Posts form fields, as the official results upload does. An empty message removes the one
    /// shown on the Live pages.
    /// </summary>
    public static async Task SendAsync(string slug, string activationCode, (string Title, string Message, bool Urgent) message)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var url = OfficialResultsUploadDialog.BuildApiUrl(AppSettings.Load().ApiUrl, "publicMessage");
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["slug"] = slug,
            ["activationCode"] = activationCode,
            ["title"] = message.Title,
            ["message"] = message.Message,
            ["urgent"] = message.Urgent ? "1" : "0"
        });
        using var response = await http.PostAsync(url, form).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {body}");
        }
    }
}
