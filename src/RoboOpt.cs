/*
 * Turns one user-entered setting into its command-line switch text; Render returns an empty string
 * whenever the value yields nothing, so callers can drop that switch.
 */
namespace RoboCopyUI;

public record RoboOpt(string Switch, string Group, string Title, string Help = "",
    OptKind Kind = OptKind.Flag, string Default = "", string? Risk = null, int Min = 0, int Max = int.MaxValue)
{
    public string Render(string value)
    {
        value = value.Trim();
        switch (Kind)
        {
            case OptKind.Flag: return Switch;
            // Non-numeric text renders nothing rather than a bare switch.
            case OptKind.Int: return int.TryParse(value, out int n) ? $"{Switch}:{n}" : "";
            case OptKind.Size: return value.Length > 0 ? $"{Switch}:{value}" : "";
            // Any value other than "n", including an empty one, renders as y.
            case OptKind.YesNo: return $"{Switch}:{(value.Equals("n", StringComparison.OrdinalIgnoreCase) ? "n" : "y")}";
            case OptKind.Attr:
            case OptKind.CopyFlags:
            case OptKind.DirCopyFlags:
                // Default doubles as the set of allowed letters: with Default "DAT", the input "t
                // d x t" gives "TD".
                string fl = new(value.ToUpperInvariant().Where(ch => Default.Contains(ch)).Distinct().ToArray());
                return fl.Length > 0 ? $"{Switch}:{fl}" : "";
            case OptKind.Text: return value.Length > 0 ? $"{Switch}:{Quote(value)}" : "";
            case OptKind.List:
                // Entries split on semicolons or newlines, so "a;b c" renders as the switch, then
                // a, then "b c" in quotes.
                var items = value.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(i => i.Trim()).Where(i => i.Length > 0).ToArray();
                return items.Length > 0 ? $"{Switch} " + string.Join(' ', items.Select(Quote)) : "";
            default: return "";
        }
    }
    static string Quote(string s)
    {
        if (!s.Contains(' ') || s.StartsWith('"')) return s;
        return "\"" + s.TrimEnd('\\') + "\"";   // \" in an argument would still be read as a quote
    }
}
