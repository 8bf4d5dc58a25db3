// Under Mono the process image is the runtime itself (mono-sgen), so Environment.ProcessPath would
// name the runtime and never Citadel.exe. This extension member is found before Polyfill's and names
// the entry assembly instead, which is what CitadelLaunch means by the running executable.
namespace RenviRex;

internal static class EnvironmentExtensions
{
    extension(Environment)
    {
        internal static string? ProcessPath => Application.ExecutablePath;
    }
}
