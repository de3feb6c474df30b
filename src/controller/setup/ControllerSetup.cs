/*
 * Installs, upgrades and uninstalls a per-user desktop controller from a zip embedded in this
 * executable, and Main picks the mode from the command line. Install unpacks the payload into a
 * sibling staging folder and checks it. It checks that any existing install belongs to this
 * product, moves that install aside as a backup, and swaps the staged folder into place.
 * RegisterAt then writes shortcuts and an uninstall registry entry, restoring the earlier shortcut
 * bytes and registry values on failure. Uninstall moves the folder aside before unregistering and
 * keeps the log subtree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
namespace Pelnetec.Controller {
 public static class Setup {
  const string Key="Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PelnetecController";
  /// <summary>
  /// Extract writes this file only after the package passes verification. CheckOwner requires its
  /// exact text before it will replace or remove a directory.
  /// </summary>
  const string Marker=".pelnetec-controller";
  static string Target{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","PelnetecController");}}
  /// <summary>
  /// RegisterAt picks the browser executable only for the file names matching the third and fourth
  /// entries; every other entry points at the controller.
  /// </summary>
  static string[] Shortcuts{get{return new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"撼心互联.lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"撼心互联.lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"撼心浏览器.lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"撼心浏览器.lnk")};}}
  /// <summary>
  /// Install deletes these older names only when they resolve into the install folder. Uninstall
  /// tries them as well.
  /// </summary>
  static string[] LegacyShortcuts{get{return new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"撼心互联桌面控制端.lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"撼心互联桌面控制端.lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"撼心轻量浏览器.lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"撼心轻量浏览器.lnk")};}}
  /// <summary>
  /// Exit codes are 0 on success, 2 when the user cancels a prompt and 1 when an exception is
  /// shown.
  /// </summary>
  [STAThread] public static int Main(string[] args){
   try{
    // The prefix is 10 characters long, so "--extract=out" yields "out", which is then resolved
    // against the current directory.
    if(args.Length==1 && args[0].StartsWith("--extract=")){Extract(Path.GetFullPath(args[0].Substring(10)));return 0;}
    if(args.Length==1 && args[0]=="--uninstall"){
     // The running image cannot pass the exclusive-open check in CheckOwner, so a temp copy is
     // relaunched to do the removal.
     if(Path.GetDirectoryName(typeof(Setup).Assembly.Location).Equals(Target,StringComparison.OrdinalIgnoreCase)){
      var copy=Path.Combine(Path.GetTempPath(),"PelnetecControllerUninstall-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(typeof(Setup).Assembly.Location,copy);Process.Start(copy,"--uninstall");return 0;}
     // Uninstall returns null when nothing is left. Otherwise it returns the renamed folder that
     // still holds logs.
     if(MessageBox.Show("卸载撼心互联桌面控制端？\n关闭所有控制端窗口后继续。日志、历史备份和登录会话目录会保留；请先在程序中安全退出。","撼心互联 · 桌面控制端",MessageBoxButtons.OKCancel)!=DialogResult.OK)return 2;var kept=Uninstall(Target);MessageBox.Show("已卸载桌面控制端。"+(kept==null?"":"\n日志已保留在：\n"+kept),"撼心互联 · 桌面控制端");return 0;}
    if(args.Length!=0)throw new Exception("不支持的安装参数");
    if(MessageBox.Show("安装撼心互联桌面控制端 "+BuildInfo.Version+"？\n仅当前用户，独立目录：\n"+Target+"\n\n需要 Windows 10/11 x64、.NET Framework 4.8、Microsoft Edge WebView2 Runtime。","撼心互联 · 桌面控制端",MessageBoxButtons.OKCancel)!=DialogResult.OK)return 2;
    var previous=Install(Target,Register,null);
    if(MessageBox.Show("安装完成，已在桌面和开始菜单创建“撼心互联”和“撼心浏览器”快捷方式。"+(previous==null?"":"\n旧版程序及日志已保留在：\n"+previous)+"\n是否启动桌面控制端？","撼心互联 · 桌面控制端",MessageBoxButtons.YesNo)==DialogResult.Yes)Process.Start(Path.Combine(Target,"PelnetecController.exe"));
    return 0;
   }catch(Exception ex){MessageBox.Show("安装未完成："+ex.Message,"撼心互联 · 桌面控制端",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
  }
  /// <summary>
  /// Only flat file names are accepted: Name differs from FullName for any entry inside a folder.
  /// The colon test refuses names that could address a drive or stream. CreateNew makes a duplicate
  /// entry name fail.
  /// </summary>
  public static void Extract(string folder){
   if(Directory.Exists(folder))throw new IOException("解包目标必须为新目录");
   Directory.CreateDirectory(folder);
   using(var s=typeof(Setup).Assembly.GetManifestResourceStream("Payload.zip"))using(var a=new ZipArchive(s,ZipArchiveMode.Read))foreach(var e in a.Entries){
    if(e.Name!=e.FullName || e.Name=="." || e.Name==".." || e.Name.IndexOf(':')>=0)throw new InvalidDataException("非法包成员");
    using(var input=e.Open())using(var output=new FileStream(Path.Combine(folder,e.Name),FileMode.CreateNew))input.CopyTo(output);
   }
   Policy.VerifyPackage(folder);
   File.WriteAllText(Path.Combine(folder,Marker),"PelnetecController/v1");
  }
  /// <summary>
  /// Returns the attributes so callers can test for directories. Symbolic links and junctions are
  /// refused before anything follows them.
  /// </summary>
  static FileAttributes CheckEntry(string path){
   var attrs=File.GetAttributes(path);
   if((attrs&FileAttributes.ReparsePoint)!=0)throw new IOException("不允许文件或目录链接："+Path.GetFileName(path));
   return attrs;
  }
  /// <summary>
  /// Opening with FileShare.None fails while any other process has the file open, so a running
  /// client blocks the move.
  /// </summary>
  static void CheckClosed(string file){
   try{using(new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.None)){}}
   catch(IOException ex){throw new IOException("文件正在使用或无法独占访问，请关闭所有撼心互联控制端窗口后重试："+Path.GetFileName(file),ex);}
  }
  /// <summary>
  /// Walks the tree with an explicit stack. A linked directory throws in CheckEntry before it could
  /// be pushed, so the walk never leaves the tree.
  /// </summary>
  static void CheckLegacyLogs(string folder){
   var pending=new Stack<string>();pending.Push(folder);
   while(pending.Count!=0){
    string current=pending.Pop();CheckEntry(current);
    foreach(var child in Directory.GetFileSystemEntries(current)){
     if((CheckEntry(child)&FileAttributes.Directory)!=0)pending.Push(child);
     else CheckClosed(child);
    }
   }
  }
  /// <summary>
  /// Every child is link-checked before the marker or manifest is read. A missing files.json throws
  /// from ReadAllText. The manifest needs at least five entries including the controller
  /// executable. Each key must be a bare file name without separators, colons, invalid characters
  /// or trailing spaces or dots. Each value must be exactly 64 hex digits.
  /// </summary>
  static void CheckOwner(string target){
   CheckEntry(target);
   var children=Directory.GetFileSystemEntries(target);
   foreach(var child in children)CheckEntry(child);
   if(!File.Exists(Path.Combine(target,Marker)) || File.ReadAllText(Path.Combine(target,Marker))!="PelnetecController/v1")throw new IOException("拒绝覆盖非本产品目录");
   var manifest=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(target,"files.json")));
   if(manifest==null || manifest.Count<5 || !manifest.ContainsKey("PelnetecController.exe") || manifest.Any(p=>string.IsNullOrEmpty(p.Key) || p.Key=="." || p.Key==".." || p.Key.IndexOfAny(new[]{'/','\\',':'})>=0 || p.Key.IndexOfAny(Path.GetInvalidFileNameChars())>=0 || p.Key.TrimEnd(' ','.') != p.Key || p.Value==null || p.Value.Length!=64 || !p.Value.All(Uri.IsHexDigit)))throw new InvalidDataException("旧版安装清单无效，请保留现有目录并联系支持");
   // Matching is case-insensitive, as on NTFS. The setup copy, the manifest and the marker are
   // allowed even though they are not listed.
   var owned=new HashSet<string>(manifest.Keys,StringComparer.OrdinalIgnoreCase);
   owned.UnionWith(new[]{"files.json",Marker,"ControllerSetup.exe"});
   foreach(var child in children){
    bool directory=(File.GetAttributes(child)&FileAttributes.Directory)!=0;
    // The only subdirectory allowed is one named log, and its whole tree must be unlocked.
    if(directory){
     if(!Path.GetFileName(child).Equals("log",StringComparison.OrdinalIgnoreCase))throw new IOException("安装目录有未登记目录："+Path.GetFileName(child)+"。请先备份处理；现有程序未更改");
     CheckLegacyLogs(child);
     continue;
    }
    if(!owned.Contains(Path.GetFileName(child)))throw new IOException("安装目录有未登记文件："+Path.GetFileName(child)+"。请先备份处理；现有程序未更改");
    CheckClosed(child);
   }
  }
  /// <summary>
  /// The staging and backup names are siblings of the target, so each Directory.Move is a rename on
  /// one volume. The backup name adds a UTC timestamp and 8 hex characters. The optional fault
  /// callback runs after the swap and before registration, and any exception from it goes through
  /// the same rollback as a registration failure.
  /// </summary>
  public static string Install(string target,Action<string> register,Action<string> fault){
   target=Path.GetFullPath(target);
   Directory.CreateDirectory(Path.GetDirectoryName(target));
   string stage=target+"-stage-"+Guid.NewGuid().ToString("N");string backup=null;
   Extract(stage);File.Copy(typeof(Setup).Assembly.Location,Path.Combine(stage,"ControllerSetup.exe"));
   try{
    if(Directory.Exists(target)){
     CheckOwner(target);backup=target+"-backup-"+DateTime.UtcNow.ToString("yyyyMMddHHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8);Directory.Move(target,backup);
    }
    Directory.Move(stage,target);
    if(fault!=null)fault(target);
    register(target);return backup;
   }catch{
    // Stage no longer exists only after the swap succeeded, so the new install is moved back to
    // the staging name. Earlier failures leave the old target untouched.
    if(Directory.Exists(target) && File.Exists(Path.Combine(target,Marker)) && !Directory.Exists(stage))Directory.Move(target,stage);
    // The backup is put back only after the new install has been moved out of the way.
    if(backup!=null && Directory.Exists(backup))Directory.Move(backup,target);throw;
   }
  }
  static void Register(string target){
   RegisterAt(target,Key,Shortcuts,LegacyShortcuts);
  }
  public static void RegisterAt(string target,string registryKey,string shortcutPath){RegisterAt(target,registryKey,new[]{shortcutPath},new string[0]);}
  /// <summary>
  /// Returns false for a missing file, a link, or any COM or path error. For example, an empty
  /// TargetPath makes GetFullPath throw. The shortcut counts as owned when it resolves to either
  /// executable inside the target, compared case-insensitively.
  /// </summary>
  public static bool OwnsShortcut(string path,string target){
   if(!File.Exists(path) || (File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)return false;
   dynamic shell=null,shortcut=null;
   try{
    shell=Activator.CreateInstance(ShellType);
    shortcut=shell.CreateShortcut(path);
    string destination=shortcut.TargetPath;
    return new[]{"PelnetecController.exe","PelnetecBrowser.exe"}.Any(name=>Path.GetFullPath(destination).Equals(Path.Combine(Path.GetFullPath(target),name),StringComparison.OrdinalIgnoreCase));
   }catch{return false;}finally{ReleaseCom(shortcut);ReleaseCom(shell);}
  }
  /// <summary>
  /// Tries an interop type first and falls back to the registered ProgID.
  /// </summary>
  static Type ShellType{get{return Type.GetType("WScript.Shell, WScriptShell")??Type.GetTypeFromProgID("WScript.Shell");}}
  static void ReleaseCom(object value){
   if(value!=null && Marshal.IsComObject(value))Marshal.FinalReleaseComObject(value);
  }
  /// <summary>
  /// Duplicates are found by length: two inputs resolving to the same full path collapse to one and
  /// are rejected. In the ownership test &amp;&amp; binds before ||, so a directory at the path is
  /// always refused. An existing file is refused only when it is not ours.
  /// </summary>
  public static void RegisterAt(string target,string registryKey,string[] shortcutPaths,string[] legacyPaths){
   var paths=shortcutPaths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
   if(paths.Length!=shortcutPaths.Length || paths.Length==0)throw new IOException("快捷方式路径无效");
   foreach(var p in paths){if(!p.EndsWith(".lnk",StringComparison.OrdinalIgnoreCase) || !Directory.Exists(Path.GetDirectoryName(p)))throw new IOException("快捷方式目录不存在");
     if(Directory.Exists(p) || File.Exists(p) && !OwnsShortcut(p,target))throw new IOException("同名快捷方式属于其他程序，请先保留并重命名后安装");}
   // A legacy path is deleted only if it is not also a new path and it points into the target.
   var ownedLegacy=legacyPaths.Select(Path.GetFullPath).Where(p=>!paths.Contains(p,StringComparer.OrdinalIgnoreCase) && OwnsShortcut(p,target)).ToArray();
   // A null value records that the file was absent, so rollback deletes it instead of restoring
   // it.
   var backups=paths.Concat(ownedLegacy).Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(p=>p,p=>File.Exists(p)?File.ReadAllBytes(p):null,StringComparer.OrdinalIgnoreCase);
   var staged=new List<string>();
   Dictionary<string,object> oldRegistry=null;Dictionary<string,RegistryValueKind> oldKinds=null;
   bool registering=false;
   using(var prior=Registry.CurrentUser.OpenSubKey(registryKey)){
    if(prior!=null){
     // Values are read unexpanded and kinds are kept, so expandable strings are restored exactly
     // as stored.
     oldRegistry=prior.GetValueNames().ToDictionary(n=>n,n=>prior.GetValue(n,null,RegistryValueOptions.DoNotExpandEnvironmentNames));
     oldKinds=prior.GetValueNames().ToDictionary(n=>n,n=>prior.GetValueKind(n));
    }
   }
   try{
    foreach(var p in paths){
     // The temporary name keeps the .lnk extension because WScript.Shell's CreateShortcut accepts
     // only shortcut extensions. The real path is replaced only after Save succeeds.
     string temp=p+".new-"+Guid.NewGuid().ToString("N")+".lnk";staged.Add(temp);
     dynamic shell=null,shortcut=null;
     try{
      shell=Activator.CreateInstance(ShellType);
      shortcut=shell.CreateShortcut(temp);
      bool browser=Path.GetFileName(p)=="撼心浏览器.lnk";
      shortcut.TargetPath=Path.Combine(target,browser?"PelnetecBrowser.exe":"PelnetecController.exe");shortcut.WorkingDirectory=target;shortcut.IconLocation=Path.Combine(target,"pelnetec.ico");shortcut.Description=browser?"撼心浏览器":"撼心互联 Windows 桌面控制端";shortcut.Save();
     }finally{ReleaseCom(shortcut);ReleaseCom(shell);}
     if(File.Exists(p))File.Delete(p);File.Move(temp,p);
    }
    foreach(var old in ownedLegacy)File.Delete(old);
    // The flag is set just before the key is touched, so failures among the shortcuts leave the
    // registry alone.
    registering=true;
    using(var key=Registry.CurrentUser.CreateSubKey(registryKey)){
     key.SetValue("DisplayName","撼心互联 · 桌面控制端");key.SetValue("Publisher","撼心互联");key.SetValue("DisplayVersion",BuildInfo.Version);key.SetValue("InstallLocation",target);
     key.SetValue("DisplayIcon",Path.Combine(target,"PelnetecController.exe"));key.SetValue("UninstallString","\""+Path.Combine(target,"ControllerSetup.exe")+"\" --uninstall");key.SetValue("NoModify",1,RegistryValueKind.DWord);key.SetValue("NoRepair",1,RegistryValueKind.DWord);
    }
   }catch{
    if(registering){
     // The key is removed whole and the snapshot values are written back. When no key existed
     // before, it stays deleted.
     Registry.CurrentUser.DeleteSubKeyTree(registryKey,false);
     if(oldRegistry!=null)using(var old=Registry.CurrentUser.CreateSubKey(registryKey))foreach(var p in oldRegistry)old.SetValue(p.Key,p.Value,oldKinds[p.Key]);
    }
    // Files are rewritten only when their bytes differ.
    foreach(var p in backups)if(p.Value!=null){if(!File.Exists(p.Key) || !File.ReadAllBytes(p.Key).SequenceEqual(p.Value))File.WriteAllBytes(p.Key,p.Value);}
    else if(File.Exists(p.Key))File.Delete(p.Key);
    throw;
   }finally{foreach(var p in staged)if(File.Exists(p))File.Delete(p);}
  }
  /// <summary>
  /// Only shortcuts that point into the target are deleted. Passing false makes a missing registry
  /// key a no-op.
  /// </summary>
  public static void UnregisterAt(string target,string registryKey,string[] paths){
   foreach(var p in paths)if(OwnsShortcut(p,target))File.Delete(p);Registry.CurrentUser.DeleteSubKeyTree(registryKey,false);
  }
  public static string Uninstall(string target){return RemoveInstalled(target,()=>UnregisterAt(target,Key,Shortcuts.Concat(LegacyShortcuts).ToArray()));}
  /// <summary>
  /// The ownership check runs first, and the folder is renamed before unregistering, so a failed
  /// unregister can rename it back. Only top-level files are deleted. A log folder keeps the
  /// renamed directory alive, and its path is returned; null means the folder was empty and was
  /// removed.
  /// </summary>
  public static string RemoveInstalled(string target,Action unregister){
   CheckOwner(target);
   string removing=target+"-uninstalled-"+DateTime.UtcNow.ToString("yyyyMMddHHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8);
   Directory.Move(target,removing);
   try{unregister();}catch{Directory.Move(removing,target);throw;}
   foreach(var file in Directory.GetFiles(removing))File.Delete(file);
   if(Directory.GetFileSystemEntries(removing).Length==0){Directory.Delete(removing,false);return null;}
   return removing;
  }
 }
}
