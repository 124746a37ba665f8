using Microsoft.Win32;

namespace WelmeTor.Services.Display;

// Whether this console session is locked, from session switch notifications, so time
// the operator was away can be told apart from the machine going down.
public static class ConsoleSessionState
{
    static int _locked;            // read from the poller thread
    public static bool IsLocked => Volatile.Read(ref _locked) == 1;

    public static void Apply(SessionSwitchReason reason)
    {
        switch (reason)
        {
            case SessionSwitchReason.ConsoleDisconnect:
            case SessionSwitchReason.RemoteDisconnect:
            case SessionSwitchReason.SessionLogoff:
            case SessionSwitchReason.SessionLock:
                Volatile.Write(ref _locked, 1);
                break;
            case SessionSwitchReason.ConsoleConnect:
            case SessionSwitchReason.RemoteConnect:
            case SessionSwitchReason.SessionLogon:
            case SessionSwitchReason.SessionUnlock:
                Volatile.Write(ref _locked, 0);
                break;
        }
    }
}
