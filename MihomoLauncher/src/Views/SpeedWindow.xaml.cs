/*
 * Hosts a caller-supplied body in a titled window that is either fitted to its content or, when
 * resizable, opened as a stretchable 1100x640 window. In fitted mode, FitToContent runs on Loaded
 * and again whenever the body's height changes, so the window follows content that grows after
 * load. Escape closes the window unless the root grid holds more than two children.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
    //  通用速度窗口：报告 / 分流审计 / 网络诊断 共用的"单一速度感"外壳。
    //  自动适应内容高度（测完内容变长就跟着长，最多到工作区高度），Esc 关闭。
    //  resizable=true 时改成普通可缩放窗口（TitleBar 带最大化，自由拖
    //  大小 + 手动最大化），不做自适应。
    public partial class SpeedWindow : Wpf.Ui.Controls.FluentWindow
    {
        public SpeedWindow(string title, UIElement body, bool resizable = false)
        {
            InitializeComponent();
            Title = title;
            Bar.Title = title;
            Body.Content = body;
            PreviewKeyDown += (s, e) =>
            {
                // Handled is set so the key press goes no further; while an overlay is open,
                // Escape passes through untouched.
                if (e.Key == Key.Escape && !OverlayOpen()) { e.Handled = true; Close(); }
            };

            if (resizable)
            {
                ResizeMode = ResizeMode.CanResize;
                SizeToContent = SizeToContent.Manual;
                Width = 1100; Height = 640; MinWidth = 720; MinHeight = 380;
                Bar.ShowMaximize = true;
                // 专业工具：整张根网格是高度扩展的（主区 = Star 行 吃掉剩余 + 可滚动内容，
                // 拖大窗口自动铺满）
                ((Grid)Content).RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
                Body.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                Body.VerticalContentAlignment = VerticalAlignment.Stretch;
                // 可缩放但不能被拖到屏幕外（否则丢了标题栏收不回来）
                Loaded += (s, e) => UiHelpers.KeepOnScreen(this);
            }
            else
            {
                // Fitting waits for Loaded so the window has an actual width to measure against,
                // and the SizeChanged hook is attached only after that first fit.
                Loaded += (s, e) =>
                {
                    FitToContent();
                    UiHelpers.KeepOnScreen(this);                   // 拉回屏幕内
                    // 钉死到内容高度后，内容再变高（如测速把 "-" 换成延迟）就重新贴合
                    Body.SizeChanged += (s2, e2) =>
                    {
                        if (e2.HeightChanged) FitToContent();
                    };
                };
            }
        }

        /// 把窗口高度钉到内容实际所需
        void FitToContent()
        {
            if (!(Content is FrameworkElement fe)) return;
            var maxW = ActualWidth > 0 ? ActualWidth : Width;            // 钉死后的宽度上限（不能超）
            // Measuring with unlimited height gives the full height the content wants without
            // clipping. For example, content wanting 500 gives desired 512, so needed is 512 on a
            // 1040-high work area, while content wanting 1500 is capped at 1040.
            fe.Measure(new Size(fe.ActualWidth > 0 ? fe.ActualWidth : maxW, double.PositiveInfinity));
            var desired = fe.DesiredSize.Height + 12;   // 12 = 外围 margin 8 + 边框预算
            var wa = SystemParameters.WorkArea;         // 可用工作区（排除任务栏）
            var needed = Math.Min(desired, wa.Height);  // 放得下就整张展示
            if (needed <= 120) return;                  // 算出来不对就不动
            SizeToContent = SizeToContent.Manual;
            // 初始 MinHeight=300（只针对自适应窗不能完全没有最小高度）：高度解锁后如果直接设
            // Height=needed < MinHeight(300) WPF 会静默夹到 300 = 白缩不生效。先放开下限
            MinHeight = 0;
            MaxHeight = double.PositiveInfinity;
            Height = needed;
            // Equal Min and Max stop vertical resizing by the user; the next call clears both
            // before applying a new height.
            MinHeight = MaxHeight = needed;             // 焊死到内容/工作区大小
            MinWidth = MaxWidth = maxW;                 // 宽度也只锁原值（否则长内容能把窗撑宽）
        }

        /// 关卡/文件夹顶掉了主内容（子元素 >2）→ Esc 让给它关闭，不连主窗一起关
        bool OverlayOpen() => Content is Grid g && g.Children.Count > 2;
    }
}
