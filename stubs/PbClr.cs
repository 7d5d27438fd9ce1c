// Stands in for the browser bridge of the Control Center host: it reads the browser window's
// caption, and has no browser add-in to ask for the address.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PasswordBankClr
{
    public interface PbClr
    {
        string GetDocumentTitle(IntPtr hwnd);
        string GetUrl(IntPtr hwnd);
    }

    public class PbClrImpl : PbClr
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        public string GetDocumentTitle(IntPtr hwnd)
        {
            StringBuilder title = new StringBuilder(512);
            GetWindowText(hwnd, title, title.Capacity);
            return title.ToString();
        }

        public string GetUrl(IntPtr hwnd)
        {
            return string.Empty;
        }
    }
}
