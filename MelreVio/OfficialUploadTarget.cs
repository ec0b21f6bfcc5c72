/*
 * Describes where uploads go: either a live target with empty settings or a tracking target
 * carrying a base URL and token.
 */
namespace MelreVio
{
    internal sealed class OfficialUploadTarget
    {
        /// <summary>
        /// Leaves IsTracking false and BaseUrl and Token empty.
        /// </summary>
        public static OfficialUploadTarget Live()
        {
            return new OfficialUploadTarget();
        }

        /// <summary>
        /// A blank or whitespace baseUrl falls back to the built-in default; token must be non-null
        /// because it is trimmed.
        /// </summary>
        public static OfficialUploadTarget Tracking(string baseUrl, string token)
        {
            return new OfficialUploadTarget
            {
                IsTracking = true,
                BaseUrl = string.IsNullOrWhiteSpace(baseUrl) ? "https://tracking.uploader.example" : baseUrl.Trim(),
                Token = token.Trim()
            };
        }

        public bool IsTracking { get; private init; }
        public string BaseUrl { get; private init; } = "";
        public string Token { get; private init; } = "";
    }
}
