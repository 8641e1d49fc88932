namespace Elleza.Services;

/// <summary>Un essai d'interface : ELLEZA_ESSAI_UI est posé.</summary>
public static class EssaiUi
{
    public static bool Actif => Environment.GetEnvironmentVariable("ELLEZA_ESSAI_UI") is { Length: > 0 };
}
