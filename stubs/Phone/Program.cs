// The phone's console: `dotnet run --project stubs/Phone -- --data DIR [--boot]`, then one command a line.
using RallaVik.Phone;

int data = Array.IndexOf(args, "--data");
string dataDirectory = data >= 0 && data + 1 < args.Length ? args[data + 1] : Path.Combine(Path.GetTempPath(), "rallavik-phone");
using var phone = new Phone(dataDirectory, args.Contains("--boot"));
Console.Write(phone.Run("screen"));
for (string? line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
{
    Console.WriteLine($"» {line}");
    Console.Write(phone.Run(line));
}
