/*
 * Renames batches of items with a journal that survives a crash. Plan turns changed rows into
 * Change records. Validate checks them, records each source's hidden flag and gives a temporary
 * name to each item caught in a rename cycle. Run moves chain items in dependency order, then
 * moves cycle members through their temporaries, verifies everything and turns the pending journal
 * into a history log. If Run fails it reverses only the moves it completed; if that also fails,
 * the journal stays for Recover. Run and Recover share one lock file, and Undo replays a log
 * reversed through Run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;
namespace RenameStudio{
public static class Disk{
 /// <summary>
 /// Pending and LogDir are recomputed from Home on every read. Pending exists only while a batch is
 /// running or waiting for recovery.
 /// </summary>
 public static string Home=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RenameStudio");public static string Pending{get{return Path.Combine(Home,"pending.json");}}public static string LogDir{get{return Path.Combine(Home,"History");}}
 public static object Read(string path,Type t){return new JavaScriptSerializer{MaxJsonLength=64*1024*1024}.Deserialize(File.ReadAllText(path,Encoding.UTF8),t);}
 /// <summary>
 /// The data goes to a uniquely named temp file beside the target and is flushed to disk. It is
 /// then swapped in, so an interruption leaves the previous content rather than a half-written
 /// journal.
 /// </summary>
 public static void Save(string path,object data){Directory.CreateDirectory(Path.GetDirectoryName(path));var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";var bytes=Encoding.UTF8.GetBytes(new JavaScriptSerializer{MaxJsonLength=64*1024*1024}.Serialize(data));using(var f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(bytes,0,bytes.Length);f.Flush(true);}if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);}
 static readonly ConcurrentDictionary<string,bool> remotes=new ConcurrentDictionary<string,bool>();
 /// <summary>
 /// The result is cached per path root, so each root is queried once per process.
 /// </summary>
 public static bool IsRemote(string p){return remotes.GetOrAdd(Path.GetPathRoot(p),s=>GetDriveTypeW(s.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar)==4u);}
 /// <summary>
 /// The fingerprint joins volume, file index, last-write time and size in hex. For example, volume
 /// 1A, index 0:5C, write 1D9:10 and size 0:200 give "1A:0:5C:1D9:10:0:200". An item that is
 /// replaced, edited or resized at the same path therefore gets a different string. The directory
 /// bit must match folder and bit 0x400 must be clear, or it throws.
 /// </summary>
 static string Identity(SafeFileHandle handle,string path,bool folder,out uint attributes){Info i=new Info();bool ok=!handle.IsInvalid&&GetFileInformationByHandle(handle,out i);if(!ok){var x=new Win32Exception(Marshal.GetLastWin32Error());throw new IOException(Path.GetFileName(path)+" · "+x.Message,x);}if(((i.Attr&0x10)!=0)!=folder||(i.Attr&0x400)!=0)throw new IOException("文件类型已改变");attributes=i.Attr;return string.Format("{0:X}:{1:X}:{2:X}:{3:X}:{4:X}:{5:X}:{6:X}",i.Volume,i.High,i.Low,i.WriteH,i.WriteL,i.SizeH,i.SizeL);}
 public static string Id(string path,bool folder){bool hidden;return Id(path,folder,out hidden);}
 /// <summary>
 /// The hidden flag comes from the same attribute snapshot as the fingerprint, so both describe one
 /// moment.
 /// </summary>
 public static string Id(string path,bool folder,out bool hidden){using(var handle=CreateFileW(path,0,7,IntPtr.Zero,3,0x02200000,IntPtr.Zero)){uint attr;string id=Identity(handle,path,folder,out attr);hidden=(attr&2)!=0;return id;}}
 public static bool Exists(string p){return File.Exists(p)||Directory.Exists(p);}
 /// <summary>
 /// The hidden flag and identity from import time become the baseline that every later Check and
 /// Verify compares against.
 /// </summary>
 public static List<Change> Plan(IEnumerable<Item> rows){return rows.Where(x=>x.Changed).Select(x=>new Change{From=x.PathName,To=Path.Combine(x.Dir,x.Next),Key=x.Identity,Folder=x.Folder,OriginalHidden=x.Hidden}).ToList();}
 static bool Check(string path,Change c){bool hidden;if(Id(path,c.Folder,out hidden)!=c.Key)throw new IOException(Path.GetFileName(path)+" 的内容或身份已变化，请重新导入");return hidden;}
 /// <summary>
 /// Identity is re-checked on the writable handle itself, so the attribute write cannot land on a
 /// file swapped in after the first Check. Only bit 2 is flipped. The final Check confirms that the
 /// device reports the restored flag. When OriginalHidden is null, only identity is checked.
 /// </summary>
 static void Verify(string path,Change c){bool before=Check(path,c);if(c.OriginalHidden.HasValue&&before!=c.OriginalHidden.Value){using(var u=CreateFileW(path,0x180,3,IntPtr.Zero,3,0x02200000,IntPtr.Zero)){uint current;if(Identity(u,path,c.Folder,out current)!=c.Key)throw new IOException("文件已被替换，未修改属性\n"+path);if(((current&2)!=0)!=c.OriginalHidden.Value){uint attrs=(current&~2u)|((uint)(c.OriginalHidden.Value?2:0));var basic=new BasicInfo{Attributes=attrs==0?128u:attrs};if(!SetFileInformationByHandle(u,0,ref basic,(uint)Marshal.SizeOf(typeof(BasicInfo)))){int e=Marshal.GetLastWin32Error();throw new IOException("无法恢复原隐藏属性："+new Win32Exception(e).Message+"\n"+path);}}}if(Check(path,c)!=c.OriginalHidden.Value)throw new IOException("存储设备返回的隐藏属性与改名前不一致\n"+path);}}
 /// <summary>
 /// Each chain starts from a change whose target is not another change's source, then walks back to
 /// the change that needs its freed source. For A→B and B→C, the order is B→C then A→B. Pure cycles
 /// such as A→B and B→A have no start and are left out, which is how callers find them.
 /// </summary>
 static List<Change> Ordered(List<Change> changes){var sources=new HashSet<string>(changes.Select(c=>c.From),Engine.CI);var byDestination=changes.ToDictionary(c=>c.To,Engine.CI);var ordered=new List<Change>();foreach(var start in changes.Where(c=>!sources.Contains(c.To))){var current=start;for(;;){ordered.Add(current);if(!byDestination.TryGetValue(current.From,out current))break;}}return ordered;}
 /// <summary>
 /// Reserving the name in the set keeps two temporaries in one batch from colliding. The length
 /// limits are 248 for folders and 260 for files.
 /// </summary>
 static string Temporary(Change c,HashSet<string> reserved){string stem="rs_tmp_"+Guid.NewGuid().ToString("N").Substring(0,16);string ext=c.Folder?"":Path.GetExtension(c.From);string path=Path.Combine(Path.GetDirectoryName(c.From),stem+ext);if(path.Length>=(c.Folder?248:260)||!reserved.Add(path)||Exists(path))throw new IOException("目录过深或临时名冲突\n"+path);return path;}
 /// <summary>
 /// Identity is checked before every move, but the hidden flag only at the original source. An
 /// existing destination stops the move rather than overwriting it.
 /// </summary>
 static void Move(string a,string b,Change c){bool hidden=Check(a,c);if(a==c.From&&c.OriginalHidden.HasValue&&c.OriginalHidden.Value!=hidden)throw new IOException("执行前隐藏属性已变化，请重新导入\n"+a);if(Exists(b))throw new IOException("目标已存在，已停止以防覆盖\n"+b);if(c.Folder)Directory.Move(a,b);else File.Move(a,b);}
 /// <summary>
 /// Appending a backslash before StartsWith stops "RenameStudio2" from matching Home. For folders,
 /// any ancestor of Home or the executable is also protected, because renaming it would move them.
 /// </summary>
 public static bool ProtectedPath(string path,bool folder=false){string home=Path.GetFullPath(Home).TrimEnd('\\');string exe=Assembly.GetExecutingAssembly().Location;path=Path.GetFullPath(path).TrimEnd('\\');return Engine.CI.Equals(path,home)||path.StartsWith(home+"\\",StringComparison.OrdinalIgnoreCase)||Engine.CI.Equals(path,exe)||(folder&&(home.StartsWith(path+"\\",StringComparison.OrdinalIgnoreCase)||exe.StartsWith(path+"\\",StringComparison.OrdinalIgnoreCase)));}
 /// <summary>
 /// Side effects: this sets OriginalHidden and Temp on every change.
 /// </summary>
 public static void Validate(List<Change> changes){var sources=new HashSet<string>(changes.Select(x=>x.From),Engine.CI);var destinations=new HashSet<string>(Engine.CI);var protectedSources=new HashSet<string>(changes.Where(x=>x.Folder).Select(x=>x.From),Engine.CI);
  // A duplicate source shrinks the set, so the counts differ.
  if(sources.Count!=changes.Count||changes.Count==0)throw new Exception("没有可执行的唯一来源");
  foreach(var c in changes){var parent=Path.GetDirectoryName(c.From);string newName=Path.GetFileName(c.To);
   // A rename may only change the name inside the same folder, and any text returned by
   // Engine.Invalid rejects it. From must already be a normalized full path.
   if(c.From==c.To||Path.GetDirectoryName(c.To)!=parent||Engine.Invalid(newName,parent)!=""||!Path.IsPathRooted(parent)||Path.GetFullPath(c.From)!=c.From)throw new Exception("不安全的路径\n"+c.To);
   // A child cannot be renamed in the same batch as an ancestor folder, because moving the
   // ancestor would make the child's recorded path wrong.
   for(var cur=parent;!string.IsNullOrEmpty(cur);cur=Path.GetDirectoryName(cur))if(protectedSources.Contains(cur))throw new IOException("请将父目录与内容分开改名");
   // An existing target is allowed only if another change vacates it first.
   if(!destinations.Add(c.To)||(!sources.Contains(c.To)&&Exists(c.To)))throw new IOException("目标重名或已存在\n"+c.To);bool hidden=Check(c.From,c);if(c.OriginalHidden.HasValue&&c.OriginalHidden!=hidden)throw new IOException("隐藏属性已变化，请重新导入\n"+c.From);c.OriginalHidden=hidden;if(ProtectedPath(c.From,c.Folder)||ProtectedPath(c.To,c.Folder))throw new IOException("不能重命名正在运行的软件或操作记录");}
  // Sources now includes the destinations, so temporary names avoid every path in the batch.
  // Changes missing from Ordered are cycle members and get a Temp; all others get null.
  sources.UnionWith(destinations);var ordered=new HashSet<Change>(Ordered(changes));foreach(var c in changes)c.Temp=ordered.Contains(c)?null:Temporary(c,sources);
 }
 public static string Run(List<Change> changes,string undoOf=null,Action<int> progress=null){
  Directory.CreateDirectory(Home);Directory.CreateDirectory(LogDir);
  // The exclusive lock lets only one Run or Recover proceed across processes. A leftover Pending
  // file blocks new batches until it is recovered.
  using(File.Open(Path.Combine(Home,"apply.lock"),FileMode.OpenOrCreate,FileAccess.Write,FileShare.None)){if(File.Exists(Pending))throw new IOException("检测到未完成的操作。请在历史记录中先尝试恢复。");
   // Pending is saved, temp names included, before anything moves, so Recover can find items after
   // a crash.
   Validate(changes);var order=Ordered(changes);var temps=changes.Where(c=>c.Temp!=null).ToList();var rec=new Record{Moves=changes,UndoOf=undoOf};var log=Path.Combine(LogDir,DateTime.Now.ToString("yyyyMMddHHmmssfffffff")+"-"+Guid.NewGuid().ToString("N").Substring(0,6)+".json");Save(Pending,rec);
   // Progress is cumulative. Two chain items and two cycle members report 1 through 6. Pending
   // becomes the log only after every item verifies, so its disappearance marks success.
   int source=0,temp=0,final=0;try{foreach(var c in order){Move(c.From,c.To,c);source++;if(progress!=null)progress(source);}foreach(var c in temps){Move(c.From,c.Temp,c);temp++;if(progress!=null)progress(source+temp);}foreach(var c in temps){Move(c.Temp,c.To,c);final++;if(progress!=null)progress(source+temp+final);}foreach(var c in changes)Verify(c.To,c);File.Move(Pending,log);}
   catch(Exception priorFailure){try{foreach(var c in temps.Take(final).Reverse())Move(c.To,c.Temp,c);foreach(var c in temps.Take(temp).Reverse())Move(c.Temp,c.From,c);foreach(var c in order.Take(source).Reverse())Move(c.To,c.From,c);
     // The counters limit rollback to completed moves, undone in reverse phase order. Moved items
     // are verified at their source, which restores the hidden flag; untouched ones are only
     // re-identified.
     var applied=new HashSet<Change>(order.Take(source).Concat(temps.Take(temp)));foreach(var c in changes){if(applied.Contains(c))Verify(c.From,c);else Check(c.From,c);}File.Delete(Pending);}
    catch(Exception rollbackFailure){throw new IOException("操作被中断，部分项目需核查。\n"+priorFailure.Message+"\n"+rollbackFailure.Message+"\n请保留临时文件，在历史记录中恢复。\n"+Pending);}
    // Reaching this point means the originals were restored and Pending was removed. A failed
    // rollback keeps Pending for Recover instead.
    throw new IOException("批次已停止，已核对原文件。\n"+priorFailure.Message);
   }
   return log;
  }
 }
 /// <summary>
 /// Temp and OriginalHidden are optional, but a record without moves, From, To or Key is rejected.
 /// </summary>
 public static Record GetRecord(string path){Record rec;try{rec=(Record)Read(path,typeof(Record));}catch(Exception x){throw new IOException("无法读取操作记录，请保留原记录以便核对。\n"+path,x);}if(rec==null||rec.Moves==null||rec.Moves.Count==0||rec.Moves.Any(c=>c==null||string.IsNullOrWhiteSpace(c.From)||string.IsNullOrWhiteSpace(c.To)||string.IsNullOrWhiteSpace(c.Key)))throw new IOException("操作记录不完整，请保留原记录以便核对。\n"+path);return rec;}
 /// <summary>
 /// The Key is kept, so an item edited since the rename fails Check and the undo stops. Temp is
 /// dropped because Validate assigns fresh names.
 /// </summary>
 public static List<Change> ReversePlan(Record rec){return rec.Moves.Select(c=>new Change{From=c.To,To=c.From,Folder=c.Folder,Key=c.Key,OriginalHidden=c.OriginalHidden}).ToList();}
 public static string Undo(string log){return Run(ReversePlan(GetRecord(log)),Path.GetFileName(log));}
 /// <summary>
 /// This only reads. With 10 moves, 9 found and 3 hidden, it reports 9 / 10 and 3 hidden, and lists
 /// at most eight notes.
 /// </summary>
 public static string Inspect(Record rec){int matched=0,current=0,hiddenChanged=0;var notes=new List<string>();foreach(var c in rec.Moves){try{bool hidden=Check(c.To,c);matched++;if(hidden)current++;if(c.OriginalHidden.HasValue&&hidden!=c.OriginalHidden.Value){hiddenChanged++;notes.Add(c.To+" · 隐藏属性变化");}else if(hidden)notes.Add(c.To+" · 隐藏");}catch(Exception x){notes.Add(c.To+" · "+x.Message);}}return "按改名后的路径只读核对，未修改文件。\n身份、大小和修改时间匹配 "+matched+" / "+rec.Moves.Count+" 项，当前隐藏 "+current+" 项。"+(rec.Moves.Any(c=>!c.OriginalHidden.HasValue)?"\n旧记录未保存原隐藏属性。":"\n隐藏属性变化 "+hiddenChanged+" 项。")+(matched<rec.Moves.Count?"\n未匹配的项目可能已撤销、再次改名、被修改或暂时无法访问。":"")+(notes.Count>0?"\n\n"+string.Join("\n",notes.Take(8))+(notes.Count>8?"\n…":""):"");}
 public static void Recover(){using(File.Open(Path.Combine(Home,"apply.lock"),FileMode.OpenOrCreate,FileAccess.Write,FileShare.None)){
  // Every path the record names is reserved, so fresh temporary names cannot collide with them.
  var rec=GetRecord(Pending);var loc=new Dictionary<Change,string>();var seen=new HashSet<string>(Engine.CI);var reserved=new HashSet<string>(rec.Moves.SelectMany(c=>new[]{c.From,c.To,c.Temp}).Where(p=>p!=null),Engine.CI);
  // An entry without Temp must be a chain member with a hidden baseline. A Temp must sit in the
  // same folder and match one of the two temp-name patterns.
  if(rec.Moves.Count==0||rec.Moves.Select(c=>c.From).Distinct(Engine.CI).Count()!=rec.Moves.Count)throw new IOException("操作记录异常");var ordered=Ordered(rec.Moves);var orderedSet=new HashSet<Change>(ordered);foreach(var c in rec.Moves){string parent=Path.GetDirectoryName(c.From);if(!((c.Temp==null?orderedSet.Contains(c)&&c.OriginalHidden.HasValue:Path.GetDirectoryName(c.Temp)==parent&&Regex.IsMatch(Path.GetFileName(c.Temp),@"^(\.rs-[0-9a-f]{12}|rs_tmp_[0-9a-f]{16}(\..*)?)$"))&&Path.IsPathRooted(parent)&&Path.GetDirectoryName(c.To)==parent&&Path.GetFullPath(c.From)==c.From&&Path.GetFullPath(c.To)==c.To))throw new IOException("操作记录异常，已停止");
   if(ProtectedPath(c.From,c.Folder)||ProtectedPath(c.To,c.Folder)||(c.Temp!=null&&ProtectedPath(c.Temp,c.Folder)))throw new IOException("操作记录涉及程序或设置目录，已停止");
   // Exactly one of Temp, From and To must hold the item's Key, and no two entries may claim the
   // same path.
   var hits=new[]{c.Temp,c.From,c.To}.Where(p=>p!=null&&(c.Folder?Directory.Exists(p):File.Exists(p))&&Id(p,c.Folder)==c.Key).Distinct(Engine.CI).ToArray();if(hits.Length!=1||!seen.Add(hits[0]))throw new IOException("无法唯一验证文件，未继续恢复\n"+c.From);loc[c]=hits[0];}
  // A case-only rename makes From and To equal here, so it always goes through its temp. An item
  // that is not sitting in its recorded ".rs-" temp gets a fresh temp name, and the record is then
  // re-saved.
  var pending=rec.Moves.Where(c=>c.Temp!=null&&(loc[c]!=c.From||Engine.CI.Equals(c.From,c.To))).ToList();bool tempsChanged=false;foreach(var c in pending)if(loc[c]!=c.Temp&&Path.GetFileName(c.Temp).StartsWith(".rs-")){c.Temp=Temporary(c,reserved);tempsChanged=true;}
  var moves=new List<Tuple<string,string,Change>>();var occupied=new HashSet<string>(seen,Engine.CI);
  // Occupancy is simulated, so every conflict surfaces before the first real move.
  void plan(string a,string b,Change c){if(Engine.CI.Equals(a,b)||!occupied.Remove(a)||!occupied.Add(b)||(!seen.Contains(b)&&Exists(b)))throw new IOException("恢复路径已被占用。本次恢复尚未移动文件，请先核对占用项。\n"+b);moves.Add(new Tuple<string,string,Change>(a,b,c));}
  foreach(var c in pending)if(loc[c]!=c.Temp)plan(loc[c],c.Temp,c);
  // Chain items go back in reverse order: for A→B, B→C, B returns to A first, which frees B for C.
  foreach(var c in pending)plan(c.Temp,c.From,c);foreach(var c in ordered.AsEnumerable().Reverse())if(c.Temp==null&&loc[c]!=c.From)plan(loc[c],c.From,c);
  // Pending is rewritten before moving if temp names changed, and deleted only after every item
  // verifies at its original path.
  if(tempsChanged)Save(Pending,rec);foreach(var m in moves)Move(m.Item1,m.Item2,m.Item3);foreach(var c in rec.Moves)Verify(c.From,c);File.Delete(Pending);
 }}
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern SafeFileHandle CreateFileW(string name,uint access,uint share,IntPtr sec,uint how,uint flags,IntPtr t);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetFileInformationByHandle(SafeFileHandle h,out Info i);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] static extern uint GetDriveTypeW(string root);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool SetFileInformationByHandle(SafeFileHandle file,int infoClass,ref BasicInfo data,uint size);
 /// <summary>
 /// The fixed size of 40 pads four longs and a uint to the native layout.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,Size=40)] struct BasicInfo{public long Creation,Access,Write,Changed;public uint Attributes;}
 /// <summary>
 /// Fields are marshalled by position, so their order must not change.
 /// </summary>
 struct Info{public uint Attr,CreateL,CreateH,AccessL,AccessH,WriteL,WriteH,Volume,SizeH,SizeL,Links,High,Low;}
}
}
