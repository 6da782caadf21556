/*
 * Finds the Steam client folder, unless the caller passes one: on Windows it comes from the
 * registry's SteamPath, and elsewhere from ~/.steam/steam. It then reads config/loginusers.vdf in
 * that folder. Tokens lazily splits the text into quoted strings and braces. ReadBlock consumes
 * that single shared enumerator recursively into nested dictionaries whose keys ignore case.
 * GetLocalAccounts turns each block under "users" into an account keyed by its SteamID.
 */
using Microsoft.Win32;

namespace Showcase.Core.Steam;

/// <summary>An account that has signed in to the Steam client on this computer.</summary>
public sealed record SteamLocalAccount(string SteamId, string? AccountName, string? PersonaName);

/// <summary>Reads the Steam client's own list of accounts (config/loginusers.vdf).</summary>
public static class SteamLocal
{
    /// <summary>The accounts in the Steam folder's loginusers.vdf; empty when there is none.</summary>
    public static IReadOnlyList<SteamLocalAccount> GetLocalAccounts(string? steamFolder = null)
    {
        // A missing registry value gives a null folder, which leads to an empty list below.
        steamFolder ??= OperatingSystem.IsWindows()
            ? Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".steam", "steam");
        string? file = steamFolder is null ? null : Path.Combine(steamFolder, "config", "loginusers.vdf");
        if (file is null || !File.Exists(file)) return [];

        // The enumerator is shared, so a nested ReadBlock call continues exactly where its caller
        // stopped.
        IEnumerator<string> tokens = Tokens(File.ReadAllText(file)).GetEnumerator();
        var root = ReadBlock(tokens);
        // Entries under "users" that are plain strings rather than blocks are skipped.
        return root.TryGetValue("users", out object? users) && users is Dictionary<string, object> byId
            ? [.. byId.Where(u => u.Value is Dictionary<string, object>).Select(u =>
            {
                var fields = (Dictionary<string, object>)u.Value;
                return new SteamLocalAccount(u.Key, fields.GetValueOrDefault("AccountName") as string,
                    fields.GetValueOrDefault("PersonaName") as string);
            })]
            : [];
    }

    // KeyValues text: "key" "value" pairs and "key" { ... } blocks; keys compare ignoring case.
    private static Dictionary<string, object> ReadBlock(IEnumerator<string> tokens)
    {
        Dictionary<string, object> block = new(StringComparer.OrdinalIgnoreCase);
        // A "}" ends the current block and returns control to the caller's loop; running out of
        // tokens also ends the block.
        while (tokens.MoveNext() && tokens.Current != "}")
        {
            string key = tokens.Current;
            // A key at the very end of the input, with no value after it, is dropped.
            if (!tokens.MoveNext()) break;
            // A "{" recurses into a nested block; a key that appears twice keeps its later value.
            block[key] = tokens.Current == "{" ? ReadBlock(tokens) : tokens.Current;
        }
        return block;
    }

    private static IEnumerable<string> Tokens(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Whitespace and any text outside quotes and braces yield no token.
            if (c is '{' or '}') yield return c.ToString();
            else if (c == '"')
            {
                var value = new System.Text.StringBuilder();
                // A backslash takes the next character literally, so "a\"b" reads as a"b and \n
                // reads as n; an unclosed quote runs to the end of the text.
                for (i++; i < text.Length && text[i] != '"'; i++)
                    value.Append(text[i] == '\\' && i + 1 < text.Length ? text[++i] : text[i]);
                yield return value.ToString();
            }
        }
    }
}
