// Stand-in for the host design program's library: its canvas (Northwoods.Go), messages,
// settings and resources. Messages go to standard error and open no window.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Northwoods.Go
{
    /// <summary>The hardware canvas.</summary>
    public class GoView : Control { }

    public class GoInputEventArgs : EventArgs
    {
        public Point ViewPoint;
    }

    public class GoContextMenu : ContextMenu
    {
        public GoContextMenu(GoView view) { }

        /// <summary>Puts the menu on the view, where a right click opens it.</summary>
        public void Show(GoView view, Point point)
        {
            view.ContextMenu = this;
        }
    }
}

namespace Analog.Logging
{
    public static class SigmaMessageBox
    {
        public static DialogResult Show(string text)
        {
            Console.Error.WriteLine(text);
            return DialogResult.OK;
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return Show(caption + ": " + text);
        }

        public static DialogResult ShowWarn(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton, MessageBoxOptions options, bool help)
        {
            return Show(caption + ": " + text);
        }
    }
}

namespace Analog.BaseLib
{
    public static class ShowError
    {
        public static void DebugRelease(string text, bool log, string source)
        {
            Console.Error.WriteLine(source + ": " + text);
        }
    }
}

namespace Analog.Data
{
    /// <summary>The host's text resources; a key stands for its own text.</summary>
    public static class TDResources
    {
        public static string l(string key)
        {
            return key;
        }
    }
}

namespace Analog.Settings
{
    public static class UserSettings
    {
        public static bool EnableTCPIPUIAccess = true;
    }
}

namespace RALDAREN.Common
{
    public static class SysCommonInfo
    {
        public static bool IsWriteMode = true;
    }
}
