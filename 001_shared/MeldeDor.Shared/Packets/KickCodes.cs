/*
 * String codes for the two removal reasons, kicked and banned.
 */
namespace MeldeDor.Shared.Packets;
public static class KickCodes
{
    public const string Kicked = "kicked";
    public const string Banned = "banned";
}
