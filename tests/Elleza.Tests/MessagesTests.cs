/*
 * Covers both directions of messages between the web page and the window. MessagePage.Lire turns
 * page JSON into a typed record, or null. MessageFenetre.Action builds the action JSON.
 */
using System.Text.Json.Nodes;
using Elleza.Core.Assistants;
using Elleza.Core.Coque;

namespace Elleza.Tests;

public class MessagesTests
{
    private static readonly string Jeton = "ck_" + new string('a', 43);

    [Fact]
    public void Lire_chaque_type()
    {
        Assert.IsType<MessagePage.Pret>(MessagePage.Lire("""{"type":"pret"}"""));
        Assert.IsType<MessagePage.Principale>(MessagePage.Lire("""{"type":"principale"}"""));
        Assert.IsType<MessagePage.Reessayer>(MessagePage.Lire("""{"type":"reessayer"}"""));
        // A # address is kept, while /hors is dropped and leaves only the task. The task text is
        // cut to 40 characters and the ecran text to 300.
        Assert.Equal(new MessagePage.Montrer("#/taches", null), MessagePage.Lire("""{"type":"montrer","adresse":"#/taches"}"""));
        Assert.Equal(new MessagePage.Montrer(null, new string('t', 40)),
            MessagePage.Lire($$"""{"type":"montrer","adresse":"/hors","tache":"{{new string('t', 50)}}"}"""));
        Assert.Equal(new MessagePage.Ecran(new string('e', 300)),
            MessagePage.Lire($$"""{"type":"ecran","texte":"{{new string('e', 400)}}"}"""));
        Assert.Equal(new MessagePage.Ouvrir(new Uri("https://exemple.org/")),
            MessagePage.Lire("""{"type":"ouvrir","adresse":"https://exemple.org/"}"""));
        Assert.Equal(new MessagePage.Theme(true), MessagePage.Lire("""{"type":"theme","clair":true}"""));
        Assert.Equal(new MessagePage.Assistants(4, new Uri("https://ecole.elleza.si/mcp")),
            MessagePage.Lire("""{"type":"assistants","id":4,"adresse":"https://ecole.elleza.si/mcp"}"""));
        Assert.Equal(new MessagePage.Assistants(4, null), MessagePage.Lire("""{"type":"assistants","id":4}"""));
        // brancher names its client in lower case, and its token must pass the ck_ format.
        Assert.Equal(new MessagePage.Brancher(2, ClientsIa.Client.Cursor, new Uri("https://ecole.elleza.si/mcp"), Jeton),
            MessagePage.Lire($$"""{"type":"brancher","id":2,"client":"cursor","adresse":"https://ecole.elleza.si/mcp","jeton":"{{Jeton}}"}"""));
    }

    /// <summary>
    /// Input that is unreadable or carries nothing usable gives null, not an exception. This covers
    /// empty or non-object JSON, an unknown or non-string type, and montrer with neither address
    /// nor task, or with an empty task. It also covers a file: address to open, a non-boolean
    /// theme, an id of 0, and brancher with an unknown client, a short token or a relative address.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("pas du json")]
    [InlineData("[1]")]
    [InlineData("null")]
    [InlineData("""{"type":"inconnu"}""")]
    [InlineData("""{"type":3}""")]
    [InlineData("""{"type":"montrer"}""")]
    [InlineData("""{"type":"montrer","tache":""}""")]
    [InlineData("""{"type":"ouvrir","adresse":"file:///c:/x"}""")]
    [InlineData("""{"type":"theme","clair":"oui"}""")]
    [InlineData("""{"type":"assistants","id":0}""")]
    [InlineData("""{"type":"brancher","id":2,"client":"inconnu","adresse":"https://e.elleza.si/mcp","jeton":"ck_aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa"}""")]
    [InlineData("""{"type":"brancher","id":2,"client":"cursor","adresse":"https://e.elleza.si/mcp","jeton":"ck_court"}""")]
    [InlineData("""{"type":"brancher","id":2,"client":"cursor","adresse":"mcp","jeton":"ck_aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa"}""")]
    public void Lire_rend_null_pour_ce_qui_ne_dit_rien(string json) => Assert.Null(MessagePage.Lire(json));

    [Fact]
    public void Action_avec_et_sans_texte()
    {
        // Without text, action is a plain string. With text it becomes an object holding nom and
        // texte, and the quotes in the text are escaped so the JSON parses back to the same
        // string.
        Assert.Equal("""{"type":"action","action":"nouvelle"}""", MessageFenetre.Action("nouvelle"));
        var avec = JsonNode.Parse(MessageFenetre.Action("dire", "l'\"écran\""))!;
        Assert.Equal("dire", (string?)avec["action"]!["nom"]);
        Assert.Equal("l'\"écran\"", (string?)avec["action"]!["texte"]);
    }
}
