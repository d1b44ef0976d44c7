namespace FlowIn.Services;

/// <summary>Motivo de uma ausência detetada por <see cref="UserPresenceService"/>.</summary>
public enum AwayReason
{
    /// <summary>Motivo desconhecido (ex.: sessão já bloqueada no arranque).</summary>
    None,
    Lock,
    Disconnect,
    Suspend,
    DisplayOff,
    Lid
}
