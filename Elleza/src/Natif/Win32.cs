/*
 * Declares the user32, shell32, kernel32 and ole32 entry points and the two native structures the
 * shell passes to them. In the tray code shown, a WNDCLASSEX is filled with a managed WndProc, a
 * hidden window is created from it, NOTIFYICONDATA is sent to Shell_NotifyIcon, popup menus are
 * built and tracked, and hot keys are registered against that same window. Imports that take
 * strings use the W entry points with a Unicode charset, so text is marshalled as UTF-16.
 */
using System.Runtime.InteropServices;

namespace Elleza.Natif;

/// <summary>
/// Les appels Win32 de la coque : instance unique, premier plan, fenêtres, icône de la zone de
/// notification, menu et raccourcis globaux.
/// </summary>
internal static class Win32
{
    public const int SW_RESTORE = 9;

    // Messages et constantes de la zone de notification, du menu et des raccourcis.
    public const uint WM_HOTKEY = 0x0312, WM_NULL = 0x0000;
    /// <summary>
    /// NIM_SETVERSION is valid only after a successful NIM_ADD; PoserIcone sends it only then, with
    /// uVersion set to 4, which packs the event in the low word of lParam and the cursor position
    /// in wParam.
    /// </summary>
    public const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4;
    /// <summary>
    /// Under version 4 the standard tooltip appears only when NIF_SHOWTIP is set along with
    /// NIF_TIP.
    /// </summary>
    public const uint NIF_MESSAGE = 0x01, NIF_ICON = 0x02, NIF_TIP = 0x04, NIF_SHOWTIP = 0x80;
    public const uint NOTIFYICON_VERSION_4 = 4;
    /// <summary>
    /// MF_STRING is zero, so ORing MF_CHECKED or MF_GRAYED into it leaves only those bits set.
    /// </summary>
    public const uint MF_STRING = 0x0000, MF_GRAYED = 0x0001, MF_CHECKED = 0x0008, MF_SEPARATOR = 0x0800;
    /// <summary>
    /// With TPM_RETURNCMD, TrackPopupMenuEx returns the chosen item identifier, or 0 when the menu
    /// is dismissed, instead of posting WM_COMMAND.
    /// </summary>
    public const uint TPM_RIGHTBUTTON = 0x0002, TPM_RETURNCMD = 0x0100;
    /// <summary>
    /// LR_LOADFROMFILE makes LoadImage read the name as a file path with instance 0; LR_DEFAULTSIZE
    /// with a width and height of 0 uses the system icon size.
    /// </summary>
    public const uint IMAGE_ICON = 1, LR_LOADFROMFILE = 0x0010, LR_DEFAULTSIZE = 0x0040;

    /// <summary>
    /// Native code calls this through a function pointer, so the delegate instance must stay
    /// referenced for as long as the window lives.
    /// </summary>
    public delegate nint WndProc(nint hwnd, uint message, nint wParam, nint lParam);

    /// <summary>
    /// The field order must match native WNDCLASSEXW; callers set cbSize from Marshal.SizeOf so
    /// that the size reported to Windows matches this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WNDCLASSEX
    {
        public int cbSize;
        public uint style;
        public WndProc lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    /// <summary>
    /// The three ByValTStr strings are inline buffers of 128, 256 and 64 characters, so they count
    /// in the size that Marshal.SizeOf reports for cbSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        /// <summary>
        /// In the native structure this slot is a union shared with the balloon timeout; here only
        /// the version is written.
        /// </summary>
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        /// <summary>
        /// Left empty here, so Windows identifies the icon by hWnd together with uID.
        /// </summary>
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [DllImport("user32.dll")]
    public static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateEventW")]
    public static extern IntPtr CreateEvent(IntPtr attributs, bool manuel, bool signale, string? nom);

    [DllImport("kernel32.dll")]
    public static extern bool SetEvent(IntPtr evenement);

    [DllImport("kernel32.dll")]
    public static extern bool CloseHandle(IntPtr handle);

    [DllImport("ole32.dll")]
    public static extern int CoWaitForMultipleObjects(uint drapeaux, uint delai, uint nombre, IntPtr[] handles, out uint index);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hwnd, int commande);

    [DllImport("user32.dll")]
    public static extern uint GetDpiForWindow(nint hwnd);

    // ---------------- fenêtre des messages ----------------

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterClassExW")]
    public static extern ushort RegisterClassEx(ref WNDCLASSEX classe);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateWindowExW")]
    public static extern nint CreateWindowEx(uint styleEtendu, string classe, string titre, uint style,
        int x, int y, int largeur, int hauteur, nint parent, nint menu, nint instance, nint parametre);

    [DllImport("user32.dll")]
    public static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    public static extern nint DefWindowProc(nint hwnd, uint message, nint wParam, nint lParam);

    /// <summary>
    /// The same name yields the same identifier in every process, and 0 means failure, which is why
    /// Procedure ignores the message when the value is 0.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterWindowMessageW")]
    public static extern uint RegisterWindowMessage(string nom);

    [DllImport("user32.dll")]
    public static extern bool PostMessage(nint hwnd, uint message, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandleW")]
    public static extern nint GetModuleHandle(string? module);

    // ---------------- icône et menu ----------------

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "Shell_NotifyIconW")]
    public static extern bool Shell_NotifyIcon(uint message, ref NOTIFYICONDATA donnees);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "LoadImageW")]
    public static extern nint LoadImage(nint instance, string nom, uint type, int largeur, int hauteur, uint drapeaux);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(nint icone);

    [DllImport("user32.dll")]
    public static extern nint CreatePopupMenu();

    /// <summary>
    /// The identifier is pointer-sized; a separator is added with 0 and null text.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "AppendMenuW")]
    public static extern bool AppendMenu(nint menu, uint drapeaux, nint identifiant, string? texte);

    /// <summary>
    /// A parPosition of 0 means the identifier is a command identifier, not a position.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool SetMenuDefaultItem(nint menu, uint identifiant, uint parPosition);

    [DllImport("user32.dll")]
    public static extern int TrackPopupMenuEx(nint menu, uint drapeaux, int x, int y, nint hwnd, nint parametres);

    [DllImport("user32.dll")]
    public static extern bool DestroyMenu(nint menu);

    // ---------------- raccourcis globaux ----------------

    [DllImport("user32.dll")]
    public static extern bool RegisterHotKey(nint hwnd, int identifiant, uint modificateurs, uint touche);

    /// <summary>
    /// The hot key is released by the same window and identifier pair that registered it.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(nint hwnd, int identifiant);
}
