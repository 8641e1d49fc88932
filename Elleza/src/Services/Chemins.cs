namespace Elleza.Services;

/// <summary>
/// Le dossier des données de la coque : réglages, journal, maj/ et le profil WebView2.
/// </summary>
public static class Chemins
{
    /// <summary>ELLEZA_DOSSIER nomme un autre dossier de données : une instance isolée, pour les essais.</summary>
    private static string? Autre => Environment.GetEnvironmentVariable("ELLEZA_DOSSIER") is { Length: > 0 } d ? d : null;

    /// <summary>Vrai quand ELLEZA_DOSSIER nomme un autre dossier de données.</summary>
    public static bool Isole => Autre is not null;

    /// <summary>Le dossier des données, sous les données locales de l'utilisateur sauf en instance isolée.</summary>
    public static string Dossier => Autre ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elleza");
}
