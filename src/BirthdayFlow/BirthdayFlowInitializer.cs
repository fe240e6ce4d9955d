/*
 * The ModuleInitializer attribute runs this at assembly load. It only hands ModuleStartup.Begin a
 * callback that starts the collector with App.Services and, on exit, stops it while ignoring any
 * exception from Stop.
 */
using System.Runtime.CompilerServices;
using SalonCheckin.Helpers;

namespace SalonCheckin.BirthdayFlow;

/// <summary>
/// 啟動生日資料蒐集器；App 關閉時停止。
/// </summary>
internal static class BirthdayFlowInitializer
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        ModuleStartup.Begin("BirthdayFlowInitializer", app =>
        {
            BirthdayCollector.Instance.Start(App.Services);
            app.Exit += (_, _) =>
            {
                try { BirthdayCollector.Instance.Stop(); } catch { }
            };
        });
    }
}
