using FlowIn.Models;

namespace FlowIn.Services;

/// <summary>A sessão guardada, tal como as janelas a usam através de <c>App.Credentials</c>.</summary>
public interface ICredentialService
{
    UserSession? LoadSession();

    void SaveSession(UserSession session);
}
