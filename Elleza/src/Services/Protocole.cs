using Microsoft.Win32;

namespace Elleza.Services;

/// <summary>Le schéma de liens elleza:, inscrit pour l'utilisateur courant.</summary>
public static class Protocole
{
    /// <summary>Windows lance cet exécutable avec le lien pour argument.</summary>
    public static void Enregistrer()
    {
        try
        {
            using var cle = Registry.CurrentUser.CreateSubKey(@"Software\Classes\elleza");
            cle.SetValue("", "URL:Elleza");
            cle.SetValue("URL Protocol", "");
            using var commande = cle.CreateSubKey(@"shell\open\command");
            commande.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        catch (Exception e)
        {
            Journal.Ecrire("protocole elleza:", e);
        }
    }
}
