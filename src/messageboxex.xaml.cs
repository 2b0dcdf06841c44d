/*
 * A reusable WPF confirm dialog that shows a message, an optional second line, a confirm button
 * and an optional cancel button. The constructor sets the texts and collapses the layout parts
 * that are not used. Once the window is loaded, its native handle is fetched and the title bar is
 * restyled. Only the confirm button raises ValueReturned, always with true. Cancel closes the
 * dialog without raising it, so callers act only on confirmation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace PeldaVio
{
    /// <summary>
    /// MessageBoxEx.xaml 的交互逻辑
    /// </summary>
    public partial class MessageBoxEx : Window
    {
        public delegate void ValueReturnedHandler(bool value);
        /// <summary>
        /// Invoked only from sure_btn_Click, with true. Callers assign or add a handler before
        /// ShowDialog.
        /// </summary>
        public ValueReturnedHandler ValueReturned = null;

        /// <summary>
        /// Null until Window_Loaded calls GetWindowHwndSource.
        /// </summary>
        public HwndSource Hwnd;

        // text1;输出内容
        // text2：输出内容2
        // title:标题文字
        // showCancel：显示取消
        // cancelText：取消按键名
        // sureText：确认按键名

        public MessageBoxEx(string text1, string text2 = null, string title = null, bool showCancel = true, string sureText = "确认", string cancelText = "取消")
        {
            InitializeComponent();
            if (title == null)
            {
                title = "确认";
            }
            Title = title;
            label_text1.Content = text1;
            if (text2 != null)
            {
                label_text2.Content = text2;
            }
            else
            {
                label_text2_height.Height = new GridLength(0, GridUnitType.Pixel); // 隐藏文本
                // The 38 pixels taken off the window height make up for the collapsed second text
                // row.
                Height -= 38; // 整体框周小点
            }
            cancel_btn.Content = cancelText;
            sure_btn.Content = sureText;
            if(!showCancel)
            {
                // A zero-width cancel column hides the cancel button. The confirm button stays as
                // the only choice.
                cancel_width.Width = new GridLength(0, GridUnitType.Pixel);
            }

        }

        // 用于获取窗口的句柄
        public IntPtr GetWindowHwndSource(DependencyObject window, bool isHwnd = true)
        {
            // The presentation source only exists once the window is shown, so this is called from
            // Window_Loaded.
            PresentationSource source = PresentationSource.FromDependencyObject(window);
            HwndSource hwndsource = source as HwndSource;
            if (isHwnd) Hwnd = hwndsource;
            return hwndsource.Handle;
        }

        // 打开窗口事件
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GetWindowHwndSource(this, true);
            int value = 2; // 改变顶部颜色
            WIN32Interop.UseDarkMode(Hwnd.Handle, true); // 改变顶部样式
            WIN32Interop.SetTitleBkColor(Hwnd.Handle, value); // 设置标题栏颜色
        }

        // 窗口按键点击事件
        private void sure_btn_Click(object sender, RoutedEventArgs e)
        {
            if (ValueReturned != null)
            {
                ValueReturned(true);
            }
            Close();
        }
        private void cancel_btn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
