/*
 * Kinds of cloud event; zero is Invalid, so an unset value reads as Invalid.
 */
namespace ZenvoNor.Logging
{
    public enum CloudEventType
    {
        Invalid = 0,
        ProgramRunning = 1,
        ClientRunning = 2,
        ClientUpdating = 3,
        ClientRestarting = 4
    }
}
