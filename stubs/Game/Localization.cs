// Stand-in for the game's Localization: turns $tokens in a text into readable words ("$item_wood" -> "Wood").
using System.Globalization;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization s_instance;
    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");

    public static Localization instance => s_instance ??= new Localization();

    public string Localize(string text)
    {
        return string.IsNullOrEmpty(text) ? text : Token.Replace(text, m => Translate(m.Value.Substring(1)));
    }

    /// <summary>
    /// The game looks tokens up in a language table; here the words come from the token itself.
    /// </summary>
    private static string Translate(string token)
    {
        int underscore = token.IndexOf('_');
        string words = (underscore >= 0 && underscore < token.Length - 1 ? token.Substring(underscore + 1) : token).Replace('_', ' ');
        return CultureInfo.InvariantCulture.TextInfo.ToUpper(words[0]) + words.Substring(1);
    }
}
