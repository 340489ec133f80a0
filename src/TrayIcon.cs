using System;
using System.Drawing;
using System.Windows.Forms;

namespace DRG.DRGInterfaceClient
{
    /// <summary>系统托盘图标：双击或菜单"显示主窗口"恢复窗体，菜单"退出"退出程序。</summary>
    public class TrayIcon : IDisposable
    {
        private readonly NotifyIcon _icon;

        public TrayIcon(MainForm form)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("显示主窗口", null, (s, e) => form.ShowMain());
            menu.Items.Add("退出", null, (s, e) => form.ExitApp());
            _icon = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = "DRG 接口客户端",
                ContextMenuStrip = menu,
                Visible = true
            };
            _icon.DoubleClick += (s, e) => form.ShowMain();
        }

        public void ShowBalloon(string text)
        {
            _icon.ShowBalloonTip(3000, "DRG 接口客户端", text, ToolTipIcon.Info);
        }

        public void Dispose()
        {
            _icon.Visible = false;
            _icon.ContextMenuStrip.Dispose();
            _icon.Dispose();
        }
    }
}
