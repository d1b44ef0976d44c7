using System.Runtime.InteropServices;

namespace FlowIn.Helpers;

/// <summary>
/// Chamadas Win32 (user32) de <see cref="Services.UserPresenceService"/>: notificações de power
/// setting e leitura best-effort do bloqueio de sessão. Nenhuma lança.
/// </summary>
internal static class Win32PresenceInterop
{
    /// <summary>Estado do monitor: 0 desligado, 1 ligado, 2 atenuado.</summary>
    internal static readonly Guid GUID_CONSOLE_DISPLAY_STATE = new("6FE69556-704A-47A0-8F24-C28D936FDA47");

    /// <summary>Presença do utilizador: 0 presente, 2 ausente.</summary>
    internal static readonly Guid GUID_SESSION_USER_PRESENCE = new("3C0F4548-C03F-4C4D-B9F2-237EDE686376");

    /// <summary>Tampa: 0 fechada, 1 aberta.</summary>
    internal static readonly Guid GUID_LIDSWITCH_STATE_CHANGE = new("BA3E0F4D-B817-4094-A2D1-D56379E6A0F3");

    private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
    private const uint DESKTOP_SWITCHDESKTOP = 0x0100;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint RegisterPowerSettingNotification(nint hRecipient, ref Guid powerSettingGuid, int flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterPowerSettingNotification(nint handle);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SwitchDesktop(nint desktop);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(nint desktop);

    /// <summary>Handle do registo, ou zero quando falha.</summary>
    internal static nint TryRegisterPowerSettingNotification(nint hwnd, Guid powerSetting)
    {
        try
        {
            return RegisterPowerSettingNotification(hwnd, ref powerSetting, DEVICE_NOTIFY_WINDOW_HANDLE);
        }
        catch
        {
            return nint.Zero;
        }
    }

    internal static void TryUnregisterPowerSettingNotification(nint handle)
    {
        try
        {
            if (handle != nint.Zero)
                UnregisterPowerSettingNotification(handle);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Lê o POWERBROADCAST_SETTING apontado pelo lParam de PBT_POWERSETTINGCHANGE: o GUID e o
    /// primeiro DWORD dos dados. Null quando não há dados legíveis.
    /// </summary>
    internal static (Guid PowerSetting, int Data)? TryReadPowerSetting(nint lParam)
    {
        try
        {
            if (lParam == nint.Zero)
                return null;
            // Layout: GUID (16 bytes), DataLength (DWORD), Data.
            var guid = Marshal.PtrToStructure<Guid>(lParam);
            var length = Marshal.ReadInt32(lParam, 16);
            if (length < sizeof(int))
                return null;
            return (guid, Marshal.ReadInt32(lParam, 20));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sessão bloqueada quando o desktop de entrada não pode ser aberto nem ativado (o ecrã de
    /// bloqueio é o desktop seguro). False quando não é possível saber.
    /// </summary>
    internal static bool IsSessionLockedBestEffort()
    {
        try
        {
            var desktop = OpenInputDesktop(0, false, DESKTOP_SWITCHDESKTOP);
            if (desktop == nint.Zero)
                return true;
            try
            {
                return !SwitchDesktop(desktop);
            }
            finally
            {
                CloseDesktop(desktop);
            }
        }
        catch
        {
            return false;
        }
    }
}
