using FlowIn.Models;

namespace FlowIn.Services;

/// <summary>O que as janelas pedem ao backend através de <c>App.Supabase</c>.</summary>
public interface ISupabaseService
{
    Task<UserSession?> LoginAsync(string email, string password);

    Task<UserSession?> RefreshEmployeeProfileForSessionAsync(UserSession session);

    Task<(bool Ok, string? ServerMessage)> UploadDiagnosticsZipAsync(UserSession session, byte[] zipBytes, string objectPath);
}
