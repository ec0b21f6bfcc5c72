/*
 * Wraps a folder list; Folders is nullable, so readers must check it.
 */
namespace MelreVio;

internal sealed class OfficialFolderListResponse
{
    public List<OfficialFolderOption>? Folders { get; set; }
}
