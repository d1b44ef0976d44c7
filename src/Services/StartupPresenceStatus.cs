namespace FlowIn.Services;

/// <summary>Resultado de <see cref="SyncService.SyncPendingAndMaybeRegisterPresenceAsync"/>.</summary>
public enum StartupPresenceStatus
{
    /// <summary>Já havia intervalo aberto no servidor; só a cache local foi alinhada.</summary>
    SkippedIntervalAlreadyOpenOnServer,
    /// <summary>A entrada foi registada no servidor.</summary>
    PresenceToggleSuccess,
    /// <summary>O registo falhou e a entrada ficou na fila offline.</summary>
    PresenceToggleQueuedOffline
}
