using HeyRed.Mime;

namespace MeldeDor.Overlay;

/// <summary>The Content-Type a served file goes out with, by its extension.</summary>
internal static class MimeTypes
{
    public static string For(string path) => MimeTypesMap.GetMimeType(path);
}
