namespace FlowIn.Services;

/// <summary>
/// Endereço e chave pública do projeto Supabase. <c>SUPABASE_URL</c> e <c>SUPABASE_ANON_KEY</c>
/// no ambiente substituem os valores de fábrica; são lidos a cada acesso.
/// </summary>
public static class SupabaseConfig
{
    public static string Url => Read("SUPABASE_URL", "https://project.example");

    public static string AnonKey => Read("SUPABASE_ANON_KEY", "YOUR_SUPABASE_ANON_KEY");

    private static string Read(string variable, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(variable);
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}
