using System.Text;
using Elleza.Core.Mcp;

namespace Elleza.Services;

/// <summary>
/// <c>Elleza mcp</c> : le pont MCP que les clients IA lancent, sur l'entrée et la sortie standard.
/// </summary>
public static class LancementMcp
{
    /// <summary>Lit ELLEZA_URL et ELLEZA_MCP_JETON, fait tourner le pont et rend son code de sortie.</summary>
    public static int Executer()
    {
        var utf8 = new UTF8Encoding(false);
        using var entree = new StreamReader(Console.OpenStandardInput(), utf8);
        using var sortie = new StreamWriter(Console.OpenStandardOutput(), utf8);
        using var journal = new StreamWriter(Console.OpenStandardError(), utf8) { AutoFlush = true };
        var pont = new PontMcp(Environment.GetEnvironmentVariable("ELLEZA_URL") ?? "",
            Environment.GetEnvironmentVariable("ELLEZA_MCP_JETON") ?? "", sortie, journal);
        return pont.ExecuterAsync(entree).GetAwaiter().GetResult();
    }
}
