/*
 * Levels a flash message can have, from success through danger.
 */
namespace braneTra.Web
{
    public enum FlashMessageType
    {
        Success,
        Info,
        Warning,
        Danger
    }
}
