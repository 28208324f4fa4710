namespace Pelveza.DatabaseMigrator;

/// <summary>
/// Reads the migrator password at the console without echoing it. When standard input is not a terminal,
/// the first line of it is read instead; no input gives an empty password, which the run refuses.
/// </summary>
public sealed class ConsolePasswordReader : IInteractivePasswordReader
{
    public string ReadMigratorPassword(string prompt)
    {
        Console.Write(prompt);
        if (Console.IsInputRedirected) return Console.In.ReadLine() ?? string.Empty;

        var typed = new System.Text.StringBuilder();
        for (var key = Console.ReadKey(intercept: true); key.Key != ConsoleKey.Enter; key = Console.ReadKey(intercept: true))
        {
            if (key.Key == ConsoleKey.Backspace) { if (typed.Length > 0) typed.Length--; }
            else if (!char.IsControl(key.KeyChar)) typed.Append(key.KeyChar);
        }
        Console.WriteLine();
        return typed.ToString();
    }
}
