using System.Text.RegularExpressions;
using Elleza.Core.Services;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;

namespace Elleza.Services;

/// <summary>Ce que demande un lancement, le premier comme ceux qu'une autre instance redirige.</summary>
public static class ActionsBureau
{
    private static readonly ActionBureau Ouvrir = new("ouvrir");

    /// <summary>La ligne de commande lue par ActionBureau ; « ouvrir » quand rien n'est demandé.</summary>
    public static ActionBureau Lire(IEnumerable<string?> arguments) => ActionBureau.Lire(arguments) ?? Ouvrir;

    /// <summary>Un lancement redirigé : sa ligne de commande, ou le lien d'une activation par protocole.</summary>
    public static ActionBureau Depuis(AppActivationArguments e) => e.Data switch
    {
        IProtocolActivatedEventArgs p => ActionBureau.Lien(p.Uri.AbsoluteUri) ?? Ouvrir,
        // La ligne entière, exécutable en tête : celui-ci est sauté comme dans App.
        ILaunchActivatedEventArgs l => Lire(Arguments(l.Arguments).Skip(1)),
        _ => Ouvrir,
    };

    /// <summary>Les arguments d'une ligne de commande, guillemets ôtés.</summary>
    private static IEnumerable<string> Arguments(string? ligne) =>
        Regex.Matches(ligne ?? "", "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"'));
}
