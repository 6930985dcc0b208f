using Avalonia;
using Avalonia.Headless;
using Datalogger_SIM;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Datalogger_SIM.Tests.TestApp))]
// DataMap's maps are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Datalogger_SIM.Tests;

/// <summary>
/// The program's own App on the headless platform, drawn by Skia so frames can be captured.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
