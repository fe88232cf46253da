/*
 * Lists the four connection phases, two stable and two transitional.
 */
namespace TELDALIO.Client.Views
{
    public enum VpnState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }
}
