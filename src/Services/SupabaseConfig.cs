namespace FlowIn.Services;

/// <summary>
/// Endereço e chave pública do projeto Supabase, e o manifesto de atualização (objeto público do
/// storage). <c>SUPABASE_URL</c>, <c>SUPABASE_ANON_KEY</c> e <c>FLOWIN_UPDATE_MANIFEST_URL</c>
/// no ambiente substituem os valores de fábrica; são lidos a cada acesso.
/// </summary>
public static class SupabaseConfig
{
    public static string Url => Read("SUPABASE_URL", "https://project.example");

    public static string AnonKey => Read("SUPABASE_ANON_KEY", "YOUR_SUPABASE_ANON_KEY");

    public static string UpdateManifestUrl => Read("FLOWIN_UPDATE_MANIFEST_URL",
        "https://updates.example/storage/v1/object/public/flowin-updates/manifest.json");

    private static string Read(string variable, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(variable);
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}
