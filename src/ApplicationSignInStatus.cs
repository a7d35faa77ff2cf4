/*
 * Names the possible outcomes of a sign-in attempt, from success through the failure and not-found
 * cases.
 */
namespace braneTra.Web
{
    public enum ApplicationSignInStatus
    {
        Success,
        LockedOut,
        RequiresVerification,
        Failure,
        ExpiredPassword,
        NotAllowedAtThisTime,
        DisabledUser,
        OriginUserNotFound,
        UnableToLocateOriginDatabase
    }
}
