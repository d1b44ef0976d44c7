namespace FlowIn.Services;

/// <summary>Resultado do probe passivo da sessão (<see cref="SupabaseService.ProbeSessionAsync"/>).</summary>
public enum SessionProbe
{
    /// <summary>Token válido ou renovado com sucesso.</summary>
    Alive,
    /// <summary>Refresh recusado em definitivo: é preciso iniciar sessão de novo.</summary>
    Invalid,
    /// <summary>Falha transitória de rede; nada se conclui sobre a sessão.</summary>
    Network
}
