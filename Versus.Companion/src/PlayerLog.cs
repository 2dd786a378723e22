/*
 * Tails a player log file, sorts its lines into categories, sums them up as session evidence, and
 * supplies a dark-styled base form. LogTailer.Poll picks the newest "_Player_" log in a folder, or
 * the file given to SelectFile. It reads only the bytes added since the last call, decodes them as
 * UTF-8, splits them into lines, and passes each line through Privacy.Redact and
 * LogClassifier.Classify into a LogRow. SessionEvidence.From runs each row through
 * LogPresentation.Describe and builds counters, the last-seen fields and a capped timeline, which
 * Report turns into text. LogTailer's offset, decoder and partial-line buffer carry over between
 * polls under one lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Versus.Companion {
internal sealed class SessionEvidence{
public int Entries,JoinFailures,HttpErrors,RateLimits;public DateTime?LatestUtc;
public string State="No join evidence";public string Version="Not observed";public string Build="Not observed";
public string Graphics="Not observed";public string Transport="Not observed";public string Place="Not observed";
public readonly List<LogDisplayEntry>Timeline=new List<LogDisplayEntry>();
/// <summary>
/// Each row is counted once. LatestUtc keeps the largest EventUtc seen, not the last one, so rows
/// that arrive out of order cannot move it backwards.
/// </summary>
public static SessionEvidence From(IEnumerable<LogRow> rows){var evidence=new SessionEvidence();foreach(var row in rows){var entry=LogPresentation.Describe(row);evidence.Entries++;
if(entry.EventUtc!=null&&(evidence.LatestUtc==null||entry.EventUtc.Value>evidence.LatestUtc.Value))evidence.LatestUtc=entry.EventUtc;
if(row.Category=="HTTP error")evidence.HttpErrors++;if(row.Category=="Rate limit")evidence.RateLimits++;if(row.Category=="Join failure")evidence.JoinFailures++;
// Later matches overwrite earlier ones, so the last version and deployment seen are kept. The
// build only matches "version-" followed by lowercase letters or digits.
if(entry.Module=="UpdateController"){var version=Regex.Match(row.Text,"\"version\"\\s*:\\s*\"(?<v>[^\"]+)\"");var build=Regex.Match(row.Text,"\"clientVersionUpload\"\\s*:\\s*\"(?<v>version-[a-z0-9]+)\"");if(version.Success)evidence.Version=version.Groups["v"].Value;if(build.Success)evidence.Build=build.Groups["v"].Value;}
// The "D3D11 Adapter: " prefix is dropped. Vendor lines are excluded so they do not overwrite the
// adapter name.
if(entry.Module=="Graphics"&&entry.Message.StartsWith("D3D11 Adapter: ",StringComparison.Ordinal)&&!entry.Message.StartsWith("D3D11 Adapter: Vendor ",StringComparison.Ordinal))evidence.Graphics=entry.Message.Substring("D3D11 Adapter: ".Length);
// The transport name stops at the first character that is not a letter or digit.
if(row.Category=="Transport"){var match=Regex.Match(row.Text,"selectedTransport=(?<v>[a-zA-Z0-9]+)");if(match.Success)evidence.Transport=match.Groups["v"].Value;}
// The place is the run of digits between " place " and " at " in the raw text, and it is only read
// from "Joining game" output lines.
if(entry.Module=="Output"&&entry.Message.Contains("! Joining game '")){var match=Regex.Match(row.Text," place (?<v>\\d+) at ");if(match.Success)evidence.Place=match.Groups["v"].Value;}
// The timeline keeps the 32 newest markers and drops the oldest first. State follows the latest
// mapped marker, except that a connection attempt never replaces "Join failed". For example,
// Launch requested, then Join failed, then Connection attempt ends as "Join failed". Markers with
// no mapping leave State unchanged.
if(entry.Marker.Length>0){evidence.Timeline.Add(entry);if(evidence.Timeline.Count>32)evidence.Timeline.RemoveAt(0);if(entry.Marker=="App menu")evidence.State="App menu";else if(entry.Marker=="Join failed")evidence.State="Join failed";else if(entry.Marker=="Disconnect reported")evidence.State="Disconnected";else if(entry.Marker=="Launch requested"||entry.Marker=="Joining requested place")evidence.State="Joining";else if(entry.Marker=="Connection attempt"&&evidence.State!="Join failed")evidence.State="Attempt observed";}}
return evidence;}
/// <summary>
/// Each timeline line is tagged History or Observed from the row's Historical flag, which LogTailer
/// sets while it reads the initial tail.
/// </summary>
public string Report(){var builder=new StringBuilder();builder.AppendLine("BUFFERED LOG EVIDENCE").AppendLine("Not bound to the selected PID. App-stage markers do not confirm a game connection.");if(LatestUtc!=null)builder.AppendLine("Latest source timestamp (UTC): "+LatestUtc.Value.ToString("O"));builder.AppendLine("Join state: "+State).AppendLine("Client version: "+Version).AppendLine("Deployment: "+Build);builder.AppendLine("Graphics: "+Graphics).AppendLine("Selected transport: "+Transport).AppendLine("Requested place: "+Place);builder.AppendLine("Entries: "+Entries+" | Join failure lines: "+JoinFailures+" | HTTP error lines: "+HttpErrors+" | Rate-limit lines: "+RateLimits);builder.AppendLine("TIMELINE");foreach(var item in Timeline)builder.AppendLine(item.Time+" | "+item.Marker+" | "+(item.Row.Historical?"History":"Observed"));return builder.ToString();}
}
/// <summary>
/// ObservedUtc is shown in local time. A history row prints like "14:03:07 [history / Graphics]
/// text".
/// </summary>
internal sealed class LogRow{public DateTime ObservedUtc;public bool Historical;public string Source="",Category="",Text="";public override string ToString(){return string.Format("{0:HH:mm:ss} [{1}{2}] {3}",ObservedUtc.ToLocalTime(),Historical?"history / ":"",Category,Text);}}
internal static class LogClassifier{
/// <summary>
/// The first test that matches wins, so the order matters. An HttpTraceError line that also
/// contains "Error" is "HTTP error", not "Other error". The tag checks are case-sensitive, while
/// the generic Error and Warning checks ignore case.
/// </summary>
public static string Classify(string text){
 if(text==Privacy.Omitted)return "Privacy";
 if(text.Contains("[DFLog::NetworkClient]")&&text.Contains("Failed to connect to server"))return "Join failure";
 if(text.Contains("[DFLog::RbxTransportDummyClient]")&&text.Contains("Failed to establish connection"))return "Join failure";
 if(text.Contains("[DFLog::RbxTransportRnaExp]")&&text.Contains("Creating connection to"))return "Connection attempt";
 if(text.Contains("[DFLog::NetworkClient]")&&text.Contains("Client:Disconnect"))return "Disconnect";
 if(text.Contains("[FLog::SingleSurfaceApp]")&&text.Contains("setStage: (stage:LuaApp)"))return "App stage";
 if(text.Contains("[FLog::UpdateController]"))return "Version evidence";
 if(text.Contains("[FLog::DesktopInstaller]"))return "Installer";
 if(text.Contains("[FLog::RobloxStarter] Starting module:"))return "Startup";
 if(text.Contains("[FLog::Graphics] D3D11 Adapter:"))return "Graphics";
 if(text.Contains("[DFLog::HttpTraceError]"))return "HTTP error";
 if(text.IndexOf("Error",StringComparison.OrdinalIgnoreCase)>=0)return "Other error";
 if(text.IndexOf("Warning",StringComparison.OrdinalIgnoreCase)>=0)return "Warning";
 return "Other";
}
}
/// <summary>
/// Lines re-formats every row each time it is read.
/// </summary>
internal sealed class LogBatch{public long BytesRead;public bool Changed;public string File="",Notice="";public List<LogRow>Rows=new List<LogRow>();public string[]Lines=>Rows.Select(row=>row.ToString()).ToArray();}
internal sealed class LogTailer{
/// <summary>
/// The decoder keeps a split multi-byte sequence across polls. pending holds an unfinished line,
/// and skipUntilNewline throws away characters up to the next newline. An empty manual path means
/// automatic selection. Clearing active makes the next Poll start again.
/// </summary>
readonly object gate=new object();string active="",manual="";long offset;DateTime created;Decoder decoder=Encoding.UTF8.GetDecoder();readonly StringBuilder pending=new StringBuilder();bool skipUntilNewline,historical;public void SelectFile(string file){lock(gate){manual=file??"";active="";Reset();}}
/// <summary>
/// historical is set back to true, so rows are flagged as history until reading catches up with the
/// end of the file.
/// </summary>
void Reset(){offset=0;pending.Clear();decoder=Encoding.UTF8.GetDecoder();skipUntilNewline=false;historical=true;}
/// <summary>
/// Any exception is turned into the batch Notice, so the caller always gets a batch back.
/// </summary>
public LogBatch Poll(string folder){lock(gate){var batch=new LogBatch();try{
 var selected=manual;
 // Only the top folder is searched. The newest LastWriteTimeUtc wins, and ties go to the newer
 // creation time.
 if(selected.Length==0&&Directory.Exists(folder))selected=Directory.EnumerateFiles(folder,"*.log",SearchOption.TopDirectoryOnly).Where(f=>Path.GetFileName(f).IndexOf("_Player_",StringComparison.OrdinalIgnoreCase)>=0).Select(f=>new FileInfo(f)).OrderByDescending(f=>f.LastWriteTimeUtc).ThenByDescending(f=>f.CreationTimeUtc).Select(f=>f.FullName).FirstOrDefault()??"";
 if(selected.Length==0){batch.Notice="No player log found. Choose a log file or a different folder.";return batch;}
 var info=new FileInfo(selected);
 if(!info.Exists){batch.Notice="Selected log is no longer present.";return batch;}
 // A different path, a recreated file or a file shorter than the offset restarts reading. Files
 // over 256 KiB (262144 bytes) start at their last 256 KiB, and the partial first line there is
 // skipped. Only Windows keeps a creation time: mono elsewhere moves it on every append.
 if(!string.Equals(active,selected,StringComparison.OrdinalIgnoreCase)||created!=info.CreationTimeUtc&&Environment.OSVersion.Platform==PlatformID.Win32NT||info.Length<offset){active=selected;created=info.CreationTimeUtc;Reset();batch.Changed=true;if(info.Length>262144){offset=info.Length-262144;skipUntilNewline=true;}batch.Notice="Reading existing tail as history; log is not proven to belong to the selected PID.";}
 batch.File=active;
 // The file can shrink between the FileInfo check and the open, so the offset is checked again
 // here. The share flags let the writer keep appending or delete the file. Each poll reads at most
 // 256 KiB, and the rest waits for the next poll.
 using(var stream=new FileStream(active,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)){if(offset>stream.Length){Reset();batch.Changed=true;}stream.Position=offset;var input=new byte[65536];var output=new char[Encoding.UTF8.GetMaxCharCount(input.Length)];var remaining=Math.Min(262144,stream.Length-offset);
 while(remaining>0){int read=stream.Read(input,0,(int)Math.Min(input.Length,remaining));if(read==0)break;offset+=read;remaining-=read;batch.BytesRead+=read;int count=decoder.GetChars(input,0,read,output,0,false);
 for(int i=0;i<count;i++){char ch=output[i];if(skipUntilNewline){if(ch=='\n')skipUntilNewline=false;continue;}
 // A line longer than 32768 characters is dropped, and the rest of it is skipped.
 if(ch!='\n'){pending.Append(ch);if(pending.Length>32768){pending.Clear();skipUntilNewline=true;}continue;}
 // The trailing CR of a CRLF ending is removed. Empty lines are dropped. ObservedUtc is the time
 // of the poll, not a time taken from the log.
 string line=Privacy.Redact(pending.ToString().TrimEnd('\r'));pending.Clear();if(line.Length>0)batch.Rows.Add(new LogRow{ObservedUtc=DateTime.UtcNow,Source=Path.GetFileName(active),Category=LogClassifier.Classify(line),Text=line,Historical=historical});}}
 // Rows become Observed only once the end is reached with no partial line. A poll cut short by the
 // 256 KiB limit keeps them historical.
 if(offset>=stream.Length&&pending.Length==0)historical=false;}
}catch(Exception exception){batch.Notice="Log read unavailable: "+exception.Message;}return batch;}}
}
internal class UiWindow:Form{
private Icon brandIcon;
[DllImport("dwmapi.dll")]private static extern int DwmSetWindowAttribute(IntPtr hwnd,int attribute,ref int value,int size);
/// <summary>
/// If the executable's icon cannot be extracted, the form keeps its default icon.
/// </summary>
public UiWindow(){AutoScaleMode=AutoScaleMode.None;BackColor=Ui.Background;ForeColor=Ui.Text;Font=Ui.Body;DoubleBuffered=true;try{brandIcon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);if(brandIcon!=null)Icon=brandIcon;}catch(ArgumentException){}catch(System.ComponentModel.Win32Exception){}}
protected override void Dispose(bool disposing){base.Dispose(disposing);if(disposing&&brandIcon!=null){brandIcon.Dispose();brandIcon=null;}}
/// <summary>
/// Attribute 20 is DWMWA_USE_IMMERSIVE_DARK_MODE, and the value 1 asks for a dark title bar. The
/// returned result is ignored, and a missing DLL or entry point is caught and ignored.
/// </summary>
protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);if(Environment.OSVersion.Platform!=PlatformID.Win32NT)return;try{int dark=1;DwmSetWindowAttribute(Handle,20,ref dark,4);}catch(DllNotFoundException){}catch(EntryPointNotFoundException){}}
}
}
