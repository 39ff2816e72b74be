/*
 * Runs the app through AppHost.Run with a BackEnd factory; its result becomes the exit code.
 */
using Bridge.Kit;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;

namespace Bridge.Store;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args) => AppHost.Run(args, () => new BackEnd(), null, null);
}
