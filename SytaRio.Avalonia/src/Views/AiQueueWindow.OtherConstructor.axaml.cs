/*
 * Parameterless constructor that builds the queue window from its XAML markup, then sets a
 * translated title.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Services;
using SytaRio.AI;
using SytaRio.Services;

namespace SytaRio.App.Avalonia.Views
{
    /// <summary>
    /// AI 推理队列窗口：显示作业及其图片的状态、进度与错误，支持筛选、取消、重试、移除作业，
    /// 或打开审核面板复用已有结果。
    /// </summary>
    public partial class AiQueueWindow : Window
    {
        public AiQueueWindow()
        {
            // Loads the paired XAML so its controls exist before the constructor continues.
            AvaloniaXamlLoader.Load(this);
            // The title is looked up by key in the localization text.
            Title = Tr.Text("AiQueueWindow_Title");
        }
    }
}
