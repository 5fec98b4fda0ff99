namespace MultiRecord.Capture;

using System.Runtime.InteropServices;
using System.Text;
using MultiRecord.Models;
using System.Windows;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using System.Linq;

public record WindowEntry(long Handle,string ApplicationName,string Title,System.Windows.Media.ImageSource? Icon,int ProcessId,long ProcessStartUtcTicks){public string DisplayName=>ApplicationName+" — "+Title;}
public static class NativeMethods
{
public delegate bool EnumWindowProc(nint hwnd,nint data);
 [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowProc callback,nint data);
 [DllImport("user32.dll")] public static extern bool IsWindow(nint hwnd);
 [DllImport("user32.dll")] public static extern bool IsIconic(nint hwnd);
 [DllImport("user32.dll")] static extern bool IsWindowVisible(nint hwnd);
 [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern int GetWindowText(nint hwnd,StringBuilder text,int count);
 [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hwnd,out uint processId);
 [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hwnd,out RectNative rect);
 [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint hwnd,int attribute,out int value,int size);
 [DllImport("user32.dll")] public static extern nint MonitorFromRect(ref RectNative rect,uint flags);
 [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern bool GetMonitorInfo(nint monitor,ref MonitorInfo info);
 [DllImport("user32.dll")] public static extern bool RegisterHotKey(nint hwnd,int id,uint modifiers,uint key);
 [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hwnd,int id);
 [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hwnd,nint after,int x,int y,int width,int height,uint flags);
 [DllImport("user32.dll")] public static extern bool GetCursorPos(out PointNative point);
 public struct PointNative{public int X,Y;}
 [StructLayout(LayoutKind.Sequential)]public struct RectNative{public int Left,Top,Right,Bottom;}
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct MonitorInfo{public int Size;public RectNative Monitor,Work;public uint Flags;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)]public string Device;}
 public static (nint monitor,PixelRect bounds,string device) MonitorFor(PixelRect region)
 {
  // Right and Bottom are exclusive, so a region at X 100 with width 50 ends at 150.
  var rect=new RectNative{Left=region.X,Top=region.Y,Right=region.X+region.Width,Bottom=region.Y+region.Height};
  nint monitor=MonitorFromRect(ref rect,0); var info=new MonitorInfo{Size=Marshal.SizeOf<MonitorInfo>(),Device=""};
  if(monitor==0||!GetMonitorInfo(monitor,ref info))throw new InvalidOperationException("La zona de captura dejó de estar disponible.");
  var m=info.Monitor;
  // The whole region must lie in one monitor: on a monitor spanning 0 to 1920, X 1800 with width
  // 200 ends at 2000 and throws.
  if(rect.Left<m.Left||rect.Top<m.Top||rect.Right>m.Right||rect.Bottom>m.Bottom)throw new InvalidOperationException("Selecciona una zona dentro de un solo monitor.");
  // Returns the monitor's bounds, not the region.
  return (monitor,new PixelRect(m.Left,m.Top,m.Right-m.Left,m.Bottom-m.Top),info.Device);
 }

 /// <summary>
 /// Lists visible, titled windows of other processes, sorted by application name and then title.
 /// Windows whose process exits, or whose name or start time cannot be read, are left out.
 /// </summary>
 public static List<WindowEntry> Windows(){
var result=new List<WindowEntry>();
EnumWindows(delegate(nint h,nint _){
    if(!IsWindowVisible(h))return true;
    int cloaked;DwmGetWindowAttribute(h,14,out cloaked,4);if(cloaked!=0)return true;
    // Titles longer than the buffer are cut short.
    var t=new StringBuilder(1024);GetWindowText(h,t,t.Capacity);if(t.Length==0)return true;
    uint pid;GetWindowThreadProcessId(h,out pid);if(pid==Environment.ProcessId)return true;
    try{ 
        var p=Process.GetProcessById((int)pid);
        try{
            System.Windows.Media.ImageSource? icon=null;
            // A failed icon lookup leaves Icon null but still lists the window. Freezing lets the
            // image be used from other threads.
            try{ using var iconHandle=System.Drawing.Icon.ExtractAssociatedIcon(p.MainModule!.FileName!); if(iconHandle!=null){icon=System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(iconHandle.Handle,System.Windows.Int32Rect.Empty,BitmapSizeOptions.FromWidthAndHeight(32,32)); icon.Freeze();} }catch{}
            result.Add(new WindowEntry(h.ToInt64(),p.ProcessName,t.ToString(),icon,p.Id,p.StartTime.ToUniversalTime().Ticks));
        }finally{ if(p!=null)p.Dispose(); }
    }catch(Exception ex) when(ex is ArgumentException || ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException){}
    // Returning true continues the enumeration.
    return true;
},nint.Zero);
return result.OrderBy(w=>w.ApplicationName).ThenBy(w=>w.Title).ToList();
}
}
