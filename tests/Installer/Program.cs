using System;
using System.IO;

// Writes its arguments beside itself, so a test can see that the update started it.
internal static class Program
{
    private static void Main(string[] args)
    {
        var folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        File.WriteAllText(Path.Combine(folder, "arguments.txt"), string.Join(" ", args));
    }
}
