namespace FlowIn.Models;

/// <summary>Resultado do refresh de token em background, distinguindo falha de credenciais vs falha de rede.</summary>
public sealed class SilentRefreshResult
{
    public enum ResultKind
    {
        /// <summary>Refresh bem-sucedido; <see cref="Session"/> contém a nova sessão.</summary>
        Success,
        /// <summary>Credenciais inválidas.</summary>
        InvalidCredentials,
        /// <summary>Falha de rede.</summary>
        NetworkError,
        /// <summary>Refresh em andamento foi cancelado.</summary>
        Cancelled,
    }

    /// <summary>
    /// Set only by Success(); null for the three shared results below.
    /// </summary>
    public UserSession? Session { get; private init; }
    public ResultKind Kind { get; private init; }

    public bool IsSuccess => Kind == ResultKind.Success;
    public bool IsInvalidCredentials => Kind == ResultKind.InvalidCredentials;
    public bool IsNetworkError => Kind == ResultKind.NetworkError;
    public bool IsCancelled => Kind == ResultKind.Cancelled;

    public static SilentRefreshResult Success(UserSession session) => new()
    {
        Kind = ResultKind.Success,
        Session = session
    };

    /// <summary>
    /// Shared instances. Their members are private init, so they cannot be changed after creation.
    /// </summary>
    public static readonly SilentRefreshResult InvalidCredentials = new() { Kind = ResultKind.InvalidCredentials };
    public static readonly SilentRefreshResult NetworkError = new() { Kind = ResultKind.NetworkError };
    public static readonly SilentRefreshResult Cancelled = new() { Kind = ResultKind.Cancelled };
}
