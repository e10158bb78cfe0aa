/*
 * Defines the shared string names for teacher commands and for the modes a file transfer can use,
 * so both ends match on the same text.
 */
namespace JalsaRio.Shared;

public static class CommandNames
{
    public const string Display = "display";
    public const string Shutdown = "shutdown";
    public const string Restart = "restart";
    public const string OpenUrl = "open_url";
    public const string Remind = "remind";
    public const string ClearHand = "clear_hand";
    public const string FileOffer = "file_offer";
}

public static class FileTransferModes
{
    public const string Save = "save";
    public const string ReferenceImage = "reference_image";
    public const string UpdateDelta = "update_delta";
}
