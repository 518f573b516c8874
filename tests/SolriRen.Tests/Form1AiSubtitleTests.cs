/*
 * Checks that asking the main window to start AI subtitle streaming while the entitlement is set
 * to the free edition returns a refusal and leaves no session task and no live presenter behind.
 * The window is built, and its private start method is invoked by reflection on a dedicated STA
 * thread. The result, the two private fields and any exception are carried back in captured locals
 * and asserted only after the thread has been joined.
 */
using System.Reflection;
using SolriRen.Services;
using SolriRen.Services.AiSubtitles;

namespace SolriRen.Tests;

/// <summary>
/// AI subtitles started through the main window: a Pro feature, refused to the free edition.
/// </summary>
[Collection("AppSettings")]
public sealed class Form1AiSubtitleTests : IDisposable
{
    /// <summary>
    /// Each test points settings at the test data root, and Dispose resets the store so the next
    /// test in the shared "AppSettings" collection starts from it again.
    /// </summary>
    public Form1AiSubtitleTests() => SettingsAndHistoryTests.UseTestDataRoot();

    public void Dispose() => AppSettingsStore.Reset();

    [Fact]
    public void TheFreeEditionIsRefusedAndNoSessionStarts()
    {
        AppSettingsStore.Load();
        EntitlementService.SetFree("test");
        (bool ok, string? message) result = default;
        object? session = null, presenter = null;
        Exception? failure = null;
        // WinForms controls must be created and used on a single-threaded apartment thread, so the
        // window lives entirely on this thread rather than on the test runner's thread.
        var ui = new Thread(() =>
        {
            try
            {
                using var form = new Form1();
                var start = typeof(Form1).GetMethod("StartAiSubtitleStreamingAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
                // The refusal comes back from the task, which is waited on synchronously on the
                // same thread; null is passed for the second parameter.
                result = ((Task<(bool, string?)>)start.Invoke(form, [AiSubtitleTargetLanguage.English, null])!).GetAwaiter().GetResult();
                session = Field(form, "_aiSubtitleSessionTask");
                presenter = Field(form, "_aiSubtitleLivePresenter");
            }
            catch (Exception ex)
            {
                // Captured rather than rethrown, because an exception escaping the worker thread
                // would not surface as a test failure here.
                failure = ex;
            }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ui.Join();

        Assert.Null(failure);
        Assert.Equal((false, "AI subtitles are part of Talvelio Pro."), result);
        Assert.Null(session);
        Assert.Null(presenter);
    }

    private static object? Field(Form1 form, string name)
        => typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form);
}
