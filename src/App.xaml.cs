/*
 * Runs one-time process setup in the static constructor, before any App instance exists. It points
 * native DLL lookup at the exe's lib folder, sets the chart deployment key, then loads the app
 * configuration. The search path is set first so that native DLLs loaded afterwards resolve from
 * lib.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Arction.Wpf.Charting;

namespace ComponentAnalysisEditor
{
    public partial class App : System.Windows.Application
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        static App()
        {
            ConfigureNativeDllSearchPath();
            LightningChart.SetDeploymentKey(
                "YOUR_LIGHTNINGCHART_DEPLOYMENT_KEY");

            AppConfig.EnsureLoaded();
        }

        /// <summary>
        /// 启动时尽早将 native DLL 搜索路径固定到 exe 下的 lib 目录。
        /// MassLynxRaw.dll 这类依赖会在混合模式程序里很早被 P/Invoke 使用；若仍以进程当前目录为先，
        /// 桌面链路中的快捷方式、LNK 启动或第三方进程环境可能误命中其他目录里的 DLL。
        /// </summary>
        private static void ConfigureNativeDllSearchPath()
        {
            try
            {
                string libDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib");
                // With no lib folder, the default DLL search order is left unchanged.
                if (!Directory.Exists(libDir)) return;

                // The return value is ignored, so a failed call silently keeps the default search
                // order.
                SetDllDirectory(libDir);

                // 某些外部程序/依赖可能通过 LoadLibrary 解析架构 DLL；把 lib 放到 PATH 中也兜底之前的默认路径语义。
                string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                // A case-insensitive substring check stops lib from being prepended to PATH a
                // second time.
                if (path.IndexOf(libDir, StringComparison.OrdinalIgnoreCase) < 0)
                    Environment.SetEnvironmentVariable("PATH", libDir + Path.PathSeparator + path);
            }
            catch
            {
                // 路径整理失败不影响后续程序启动；移动到 P/Invoke 前仍以加载成功为准。
            }
        }
    }
}
