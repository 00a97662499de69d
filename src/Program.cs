/*
 * Runs Velopack's startup handling first, showing an install-success prompt on first run, then
 * creates and runs the WPF App; any exception escaping either step is shown in a message box.
 */
using DicomEditor.Utility;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows;
using Velopack;

namespace DicomEditor;

public class Program
{
    /// <summary>
    /// WPF needs its UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            // 初始化 Velopack 并设置首次运行时的逻辑
            VelopackApp.Build()
                .OnFirstRun(_ =>
                {
                    // 应用程序首次运行时显示提示
                    MessageBox.Show("软件安装成功。后续请使用桌面快捷方式访问本软件。");
                })
                .Run();
            // 正常启动应用程序
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Unhandled exception: {ex}");
        }
    }
}
