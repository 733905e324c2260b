/*
 * The three actions the main window can run for an account.
 */
namespace EvlaNex.Containers
{
    public enum OneTouchAction
    {
        SEND_CLAIMS,
        SEND_STATEMENTS,
        LOGIN_ONLY
    }
}
