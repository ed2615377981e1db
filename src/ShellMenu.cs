/*
 * Shows the Windows shell context menu for one or more files at a screen point and runs the
 * command the user picks. Main reads tab-separated requests from standard input, calls Show for
 * each, and writes one reply line per request. Show builds shell item IDs for the paths, gets a
 * context menu handler from the first file's parent folder, and fills and tracks a popup menu
 * owned by a hidden 1×1 ShellMenu window. While the menu is open, WndProc forwards menu messages
 * to the handler through the cm2 and cm3 fields, which Show sets before tracking and clears in its
 * finally block.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Field order must follow the native invoke structure. The ANSI and wide fields are both present,
/// and cbSize is taken from Marshal.SizeOf at run time.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
public struct CMINVOKE {
public int cbSize, fMask;
public IntPtr hwnd, lpVerb;
[MarshalAs(UnmanagedType.LPStr)] public string lpParameters;
[MarshalAs(UnmanagedType.LPStr)] public string lpDirectory;
public int nShow, dwHotKey;
public IntPtr hIcon;
[MarshalAs(UnmanagedType.LPStr)] public string lpTitle;
public IntPtr lpVerbW;
[MarshalAs(UnmanagedType.LPWStr)] public string lpParametersW;
[MarshalAs(UnmanagedType.LPWStr)] public string lpDirectoryW;
[MarshalAs(UnmanagedType.LPWStr)] public string lpTitleW;
public int ptX, ptY;
}

[ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IContextMenuX {
[MethodImpl(MethodImplOptions.PreserveSig)] int QueryContextMenu(IntPtr hmenu, uint index, uint idFirst, uint idLast, uint flags);
[MethodImpl(MethodImplOptions.PreserveSig)] int InvokeCommand(ref CMINVOKE info);
[MethodImpl(MethodImplOptions.PreserveSig)] int GetCommandString(UIntPtr id, uint type, IntPtr reserved, IntPtr name, uint cch);
}
/// <summary>
/// Interop interfaces derived from InterfaceIsIUnknown must declare the inherited methods again
/// with new, in the same order, so the vtable slots line up.
/// </summary>
[ComImport, Guid("000214F4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IContextMenu2X : IContextMenuX {
[MethodImpl(MethodImplOptions.PreserveSig)] new int QueryContextMenu(IntPtr hmenu, uint index, uint idFirst, uint idLast, uint flags);
[MethodImpl(MethodImplOptions.PreserveSig)] new int InvokeCommand(ref CMINVOKE info);
[MethodImpl(MethodImplOptions.PreserveSig)] new int GetCommandString(UIntPtr id, uint type, IntPtr reserved, IntPtr name, uint cch);
[MethodImpl(MethodImplOptions.PreserveSig)] int HandleMenuMsg(uint msg, IntPtr w, IntPtr l);
}
[ComImport, Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IContextMenu3X : IContextMenu2X {
[MethodImpl(MethodImplOptions.PreserveSig)] new int QueryContextMenu(IntPtr hmenu, uint index, uint idFirst, uint idLast, uint flags);
[MethodImpl(MethodImplOptions.PreserveSig)] new int InvokeCommand(ref CMINVOKE info);
[MethodImpl(MethodImplOptions.PreserveSig)] new int GetCommandString(UIntPtr id, uint type, IntPtr reserved, IntPtr name, uint cch);
[MethodImpl(MethodImplOptions.PreserveSig)] new int HandleMenuMsg(uint msg, IntPtr w, IntPtr l);
[MethodImpl(MethodImplOptions.PreserveSig)] int HandleMenuMsg2(uint msg, IntPtr w, IntPtr l, out IntPtr result);
}
[ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IShellFolderX {
[MethodImpl(MethodImplOptions.PreserveSig)] int ParseDisplayName(IntPtr hwnd, IntPtr pbc, [MarshalAs(UnmanagedType.LPWStr)] string name, ref uint eaten, out IntPtr pidl, ref uint attrs);
[MethodImpl(MethodImplOptions.PreserveSig)] int EnumObjects(IntPtr hwnd, int flags, out IntPtr e);
[MethodImpl(MethodImplOptions.PreserveSig)] int BindToObject(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);
[MethodImpl(MethodImplOptions.PreserveSig)] int BindToStorage(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);
[MethodImpl(MethodImplOptions.PreserveSig)] int CompareIDs(IntPtr l, IntPtr a, IntPtr b);
[MethodImpl(MethodImplOptions.PreserveSig)] int CreateViewObject(IntPtr hwnd, ref Guid riid, out IntPtr ppv);
[MethodImpl(MethodImplOptions.PreserveSig)] int GetAttributesOf(uint c, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl, ref uint attrs);
[MethodImpl(MethodImplOptions.PreserveSig)] int GetUIObjectOf(IntPtr hwnd, uint c, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl, ref Guid riid, IntPtr reserved, out IntPtr ppv);
}

public class ShellMenu : NativeWindow {
const int WM_INITMENUPOPUP=0x0117, WM_DRAWITEM=0x002B, WM_MEASUREITEM=0x002C, WM_MENUCHAR=0x0120;
/// <summary>
/// These are non-null only while Show's menu is live. If cm3 is set, WndProc uses HandleMenuMsg2;
/// otherwise it uses HandleMenuMsg.
/// </summary>
IContextMenu2X cm2; IContextMenu3X cm3;

[DllImport("user32.dll")] static extern bool SetProcessDPIAware();
[DllImport("user32.dll")] static extern IntPtr CreatePopupMenu();
[DllImport("user32.dll")] static extern bool DestroyMenu(IntPtr h);
[DllImport("user32.dll")] static extern uint TrackPopupMenuEx(IntPtr hmenu, uint flags, int x, int y, IntPtr hwnd, IntPtr tpm);
[DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
[DllImport("user32.dll")] static extern int GetMenuItemCount(IntPtr h);
[DllImport("user32.dll")] static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
[DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, uint m, IntPtr w, IntPtr l);
[DllImport("shell32.dll", CharSet=CharSet.Unicode)]
static extern int SHParseDisplayName(string name, IntPtr bc, out IntPtr pidl, uint sfgaoIn, out uint sfgaoOut);
[DllImport("shell32.dll")]
static extern int SHBindToParent(IntPtr pidl, ref Guid riid, out IntPtr ppv, out IntPtr pidlLast);
[DllImport("ole32.dll")] static extern void CoTaskMemFree(IntPtr p);

/// <summary>
/// Main calls this before any window exists, so the x and y in requests and the menu are in
/// physical pixels.
/// </summary>
public static void Init(){ SetProcessDPIAware(); }

/// <summary>
/// Returns the verb name for a zero-based command offset, or "" on failure or exception. 512 wide
/// characters fill the 1024-byte buffer. The first character is zeroed first, so a handler that
/// reports success without writing anything still yields "".
/// </summary>
static string Verb(IContextMenuX cm, uint id){
IntPtr b=Marshal.AllocHGlobal(1024);
try{
Marshal.WriteInt16(b, 0);
return cm.GetCommandString((UIntPtr)id, 4, IntPtr.Zero, b, 512)==0 ? Marshal.PtrToStringUni(b) : "";
}catch{ return ""; } finally{ Marshal.FreeHGlobal(b); }
}

protected override void WndProc(ref Message m){
// A handler result of 0 counts as handled, and the default processing is skipped. Exceptions from
// the handler fall through to the base window procedure.
if(cm2!=null && (m.Msg==WM_INITMENUPOPUP||m.Msg==WM_DRAWITEM||m.Msg==WM_MEASUREITEM||m.Msg==WM_MENUCHAR))
try{ if(cm3!=null){ IntPtr r; if(cm3.HandleMenuMsg2((uint)m.Msg,m.WParam,m.LParam,out r)==0){ m.Result=r; return; } }
else if(cm2.HandleMenuMsg((uint)m.Msg,m.WParam,m.LParam)==0){ m.Result=IntPtr.Zero; return; } } catch{}
base.WndProc(ref m);
}

/// <summary>
/// Returns a status such as "cmd=5 items=20 verb=open invoke=0", or "error ..." when a shell call
/// fails. The finally block runs on those early returns too.
/// </summary>
public static string Show(string[] files, int x, int y){
ShellMenu w=new ShellMenu();
CreateParams cp=new CreateParams();
cp.X=x; cp.Y=y; cp.Width=1; cp.Height=1; cp.Style=unchecked((int)0x80000000); cp.ExStyle=0x88;
cp.Caption="";
w.CreateHandle(cp);
// pidls own the allocations freed at the end. Each kids entry points inside its pidl, as
// SHBindToParent returns it, so the kids are not freed separately.
IntPtr[] pidls=new IntPtr[files.Length];
IntPtr[] kids=new IntPtr[files.Length];
IntPtr menu=IntPtr.Zero;

object cmObj=null; IShellFolderX folder=null; IntPtr first=IntPtr.Zero;
string st="cmd=0";
try{
Guid IID_IShellFolder=new Guid("000214E6-0000-0000-C000-000000000046");
for(int i=0;i<files.Length;i++){
uint attrs;
int hr=SHParseDisplayName(files[i], IntPtr.Zero, out pidls[i], 0, out attrs);
if(hr!=0) return "error SHParseDisplayName "+hr.ToString("x")+" "+files[i];
IntPtr parent;
hr=SHBindToParent(pidls[i], ref IID_IShellFolder, out parent, out kids[i]);
if(hr!=0) return "error SHBindToParent "+hr.ToString("x");
// Only the first file's parent folder is kept. All child IDs are later handed to it.
if(i==0) first=parent;
else Marshal.Release(parent);
}
// The wrapper holds its own reference, so the raw reference from SHBindToParent is released at
// once. The same pattern applies to cmPtr below.
folder=(IShellFolderX)Marshal.GetObjectForIUnknown(first);
Marshal.Release(first);

Guid IID_IContextMenu=new Guid("000214E4-0000-0000-C000-000000000046");
IntPtr cmPtr;
int hrUI=folder.GetUIObjectOf(w.Handle,(uint)files.Length,kids,ref IID_IContextMenu,IntPtr.Zero,out cmPtr);
if(hrUI!=0) return "error GetUIObjectOf "+hrUI.ToString("x");
cmObj=Marshal.GetObjectForIUnknown(cmPtr);
Marshal.Release(cmPtr);
IContextMenuX cm=(IContextMenuX)cmObj;
w.cm2=cmObj as IContextMenu2X; w.cm3=cmObj as IContextMenu3X;
menu=CreatePopupMenu();
// Command IDs start at 1, so a returned ID c maps to offset c-1. For example, a pick of 5 is
// offset 4. Flag 0x100 is added only while Shift is held.
cm.QueryContextMenu(menu, 0, 1, 0x7FFF, (uint)(0x10 | ((Control.ModifierKeys & Keys.Shift)!=0 ? 0x100 : 0)));
int items=GetMenuItemCount(menu);
// A key press and release (flags 0, then 2) is sent just before SetForegroundWindow so the hidden
// owner can take the foreground.
keybd_event(0x12,0,0,UIntPtr.Zero); keybd_event(0x12,0,2,UIntPtr.Zero);
SetForegroundWindow(w.Handle);
// A result of zero means nothing was chosen, which the c>0 checks below rely on.
uint c=TrackPopupMenuEx(menu, 0x0102, x, y, w.Handle, IntPtr.Zero);
PostMessage(w.Handle, 0, IntPtr.Zero, IntPtr.Zero);

st="cmd="+c+" items="+items;
string verb=c>0 ? Verb(cm, c-1) : "";
if(verb.Length>0) st+=" verb="+verb;
// A rename pick is reported with its verb but not invoked.
if(c>0 && !string.Equals(verb,"rename",StringComparison.OrdinalIgnoreCase)){
CMINVOKE ci=new CMINVOKE();
ci.cbSize=Marshal.SizeOf(typeof(CMINVOKE));
ci.fMask=0x20000000 | 0x00004000;
ci.hwnd=w.Handle;
// The command is passed as its integer offset in both the ANSI and wide verb fields, not as a verb
// string.
ci.lpVerb=(IntPtr)(c-1);
ci.lpVerbW=(IntPtr)(c-1);
ci.nShow=1;
ci.ptX=x; ci.ptY=y;
// The working directory comes from the first file only.
string dir=Path.GetDirectoryName(files[0]);
ci.lpDirectory=dir; ci.lpDirectoryW=dir;
int hrInvoke=cm.InvokeCommand(ref ci);
st+=" invoke="+hrInvoke.ToString("x");
}

}
finally{
// Handlers are cleared before the COM object is released, so WndProc cannot call into a released
// object.
if(menu!=IntPtr.Zero) DestroyMenu(menu);
w.cm2=null; w.cm3=null;
if(cmObj!=null) Marshal.ReleaseComObject(cmObj);
if(folder!=null) Marshal.ReleaseComObject(folder);
else if(first!=IntPtr.Zero) Marshal.Release(first); // a later file failed before the folder was wrapped
foreach(IntPtr p in pidls) if(p!=IntPtr.Zero) CoTaskMemFree(p);
// Mono's X11 backend takes every window for a control's when destroying it, and throws for this one.
try{ w.DestroyHandle(); }catch(InvalidCastException){}
}
return st;
}

[STAThread]
static void Main(){
// Replies use UTF-8 without a byte order mark. They are flushed per line and end in "\n", so
// "ready" and each reply reach the reader at once.
Init();
UTF8Encoding u=new UTF8Encoding(false);
StreamReader inp=new StreamReader(Console.OpenStandardInput(), u);
StreamWriter outw=new StreamWriter(Console.OpenStandardOutput(), u);
outw.AutoFlush=true; outw.NewLine="\n";
outw.WriteLine("ready");
string ln;
while((ln=inp.ReadLine())!=null){
try{
string[] p=ln.Split('\t');
// A request is x, y and at least one path. Paths may contain spaces but not tabs.
if(p.Length<3){ outw.WriteLine("error not a request"); continue; }
string[] files=new string[p.Length-2];
Array.Copy(p,2,files,0,files.Length);
// A bad coordinate makes int.Parse throw. The catch below reports it as an error, with line breaks
// flattened so the reply stays on one line.
outw.WriteLine("done "+Show(files, int.Parse(p[0]), int.Parse(p[1])));
}catch(Exception e){ outw.WriteLine("error "+e.Message.Replace('\r',' ').Replace('\n',' ')); }
}
}

}
