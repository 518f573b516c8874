using System.Linq;

namespace System.Diagnostics;

/// <summary>
/// Polyfill's ProcessStartInfo.ArgumentList writes Windows command-line quoting into Arguments.
/// Mono on Linux and macOS splits Arguments by shell rules instead (a lone ' opens a quote, a
/// backslash outside quotes escapes), so a file named "it's.mkv" would not start. There every
/// argument is put in double quotes with only \ and " escaped, which Mono splits back exactly.
/// </summary>
internal static class MonoArgumentList
{
    public static void QuoteArgumentListForMono(this ProcessStartInfo start)
    {
        if (Environment.OSVersion.Platform is not (PlatformID.Unix or PlatformID.MacOSX))
            return;
        start.Arguments = string.Join(" ", start.ArgumentList.Select(argument =>
            "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
    }
}
