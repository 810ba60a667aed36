/*
 * A Windows Forms online installer that fetches a small JSON release record from one of two fixed
 * hosts, checks its fields, downloads the named installer with resume support, verifies its size
 * and SHA-256, and offers to launch it. SetupWindow.Run drives the sequence on the UI thread and
 * pushes Package.Latest and Package.Download onto worker tasks. Progress comes back through
 * Progress<int>. The busy flag and the CancellationTokenSource in stopping are shared with the
 * button and closing handlers, which turn a close request into a cancellation while a run is
 * active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
public static class BuildVersion { public const string Value = "0.4.3"; }
/// <summary>
/// The JSON keys must match these field names exactly. A missing key leaves a null string or zero
/// size, which Validate rejects.
/// </summary>
[DataContract]
public class ReleaseInfo {
  [DataMember] public string version;
  [DataMember] public string url;
  [DataMember] public string sha256;
  [DataMember] public long size;
}
public static class Package {
  /// <summary>
  /// Only https on the default port with no user info and one of two exact host names passes. Every
  /// request URL and every redirect target is checked here.
  /// </summary>
  public static bool Official(Uri u) {
    string h = u.Host;
    return u.Scheme == "https" && u.IsDefaultPort && u.UserInfo == "" && (h == "vendor.example" || h == "downloads.vendor.example");
  }
  public static ReleaseInfo Parse(byte[] bytes) {
    // Oversized input is refused before deserialising, matching the 64 KiB cap Latest applies
    // while reading.
    if (bytes.Length > 65536) throw new InvalidDataException("업데이트 정보 크기 오류");
    ReleaseInfo r;
    using (MemoryStream m = new MemoryStream(bytes)) r = (ReleaseInfo)new DataContractJsonSerializer(typeof(ReleaseInfo)).ReadObject(m);
    Validate(r);
    return r;
  }
  public static void Validate(ReleaseInfo r) {
    if (r == null || !Regex.IsMatch(r.version ?? "", @"^\d+\.\d+\.\d+$")) throw new InvalidDataException("버전 정보 오류");
    Uri u;
    // The path must embed the same version, so version 1.2.3 allows only
    // /downloads/sendCAM-1.2.3-setup.exe, with no query or fragment.
    if (!Uri.TryCreate(r.url, UriKind.Absolute, out u) || !Official(u) || u.Query != "" || u.Fragment != "" || u.AbsolutePath != "/downloads/sendCAM-" + r.version + "-setup.exe") throw new InvalidDataException("공식 다운로드 주소가 아닙니다.");
    // The hash must be lowercase hex because Verify compares it with a lowercased digest.
    if (!Regex.IsMatch(r.sha256 ?? "", "^[0-9a-f]{64}$") || r.size <= 0 || r.size >= 2000000000L) throw new InvalidDataException("설치 파일 정보 오류");
  }
  /// <summary>
  /// Redirects are followed by hand so each Location, resolved against the current URL, is
  /// rechecked with Official. At most four requests are made, and if the fourth is still a 3xx the
  /// loop ends in the exception.
  /// </summary>
  static HttpWebResponse Open(string url, long start) {
    for (int n=0;n<4;n++) {
      Uri u=new Uri(url);
      if(!Official(u)) throw new InvalidDataException("공식 서버 주소가 아닙니다.");
      HttpWebRequest q=(HttpWebRequest)WebRequest.Create(u);
      q.AllowAutoRedirect=false;q.Timeout=15000;q.ReadWriteTimeout=15000;
      q.UserAgent="sendCAM-OnlineSetup";
      // A nonzero start requests the bytes from that offset to the end, for resuming.
      if(start>0)q.AddRange(start);
      HttpWebResponse r=(HttpWebResponse)q.GetResponse();
      if((int)r.StatusCode>=300&&(int)r.StatusCode<400){string loc=r.Headers["Location"];r.Dispose();url=new Uri(u,loc).AbsoluteUri;continue;}
      return r;
    }
    throw new InvalidDataException("서버 이동 횟수 초과");
  }
  public static ReleaseInfo Latest() {
    // Any failure on a host, including a malformed or oversized record, falls through to the next
    // host. The connection error is thrown only after both hosts fail.
    foreach(var host in new []{"vendor.example","downloads.vendor.example"}) {
      try {
        using(var r=Open("https://"+host+"/downloads/channel-v2.json",0)) using(var s=r.GetResponseStream()) using(var m=new MemoryStream()){
          var b=new byte[4096];int n;
          while((n=s.Read(b,0,b.Length))>0){ if(m.Length+n>65536)throw new InvalidDataException(); m.Write(b,0,n); }
          return Parse(m.ToArray());
        }
      } catch(Exception) {}
    }
    throw new IOException("업데이트 서버에 연결하지 못했습니다. 인터넷 연결을 확인하고 다시 시도하세요.");
  }
  public static bool Verify(string file, ReleaseInfo r) {
    // Checking the length first avoids hashing a file of the wrong size.
    if(!File.Exists(file) || new FileInfo(file).Length!=r.size) return false;
    using(FileStream s=File.OpenRead(file)) using(SHA256 x=SHA256.Create()) return BitConverter.ToString(x.ComputeHash(s)).Replace("-","").ToLowerInvariant()==r.sha256;
  }
  public static string Download(ReleaseInfo r, string folder, Action<int> progress, CancellationToken cancel) {
    Validate(r); Directory.CreateDirectory(folder);
    string final=Path.Combine(folder,"sendCAM-"+r.version+"-setup.exe");
    if(Verify(final,r)) { progress(100); return final; }
    // The expected hash is part of the name, so a leftover partial file from another build is
    // never appended to. The existing part's length becomes the resume offset.
    string part=final+"."+r.sha256+".part"; long start=File.Exists(part)?new FileInfo(part).Length:0;
    // A part file already at or past full size is either complete and promoted, or deleted so the
    // download restarts from zero.
    if(start>=r.size){ if(Verify(part,r)){ if(File.Exists(final))File.Delete(final); File.Move(part,final); return final; } File.Delete(part); start=0; }
    try {
      using(HttpWebResponse resp=Open(r.url,start)) {
        // The server must confirm exactly the requested range: start 1000 with size 5000 requires
        // "bytes 1000-4999/5000". A plain 200 means the whole file is coming, so the offset resets
        // and the part file is recreated.
        if(start>0 && resp.StatusCode==HttpStatusCode.PartialContent){ if(resp.Headers["Content-Range"]!="bytes "+start+"-"+(r.size-1)+"/"+r.size)throw new InvalidDataException("이어받기 응답 검증 실패"); }
        else if(resp.StatusCode==HttpStatusCode.OK) start=0;
        else throw new InvalidDataException("다운로드 응답 오류");
        using(Stream s=resp.GetResponseStream()) using(FileStream f=new FileStream(part,start>0?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None)) {
          var b=new byte[262144]; int n;
          // start tracks the total bytes on disk, and progress reports that as a percentage: 2500
          // of 5000 bytes gives 50. Cancelling between chunks keeps the partial file for a later
          // resume.
          while((n=s.Read(b,0,b.Length))>0){ cancel.ThrowIfCancellationRequested(); start+=n; if(start>r.size)throw new InvalidDataException("설치 파일 크기 오류"); f.Write(b,0,n); progress((int)(start*100/r.size)); }
        }
      }
      cancel.ThrowIfCancellationRequested();
      if(start!=r.size) throw new IOException("다운로드가 중단됐습니다. 다시 시도하면 이어받습니다.");
      if(!Verify(part,r)) throw new InvalidDataException("설치 파일 검증에 실패했습니다. 다시 다운로드하세요.");
      if(File.Exists(final))File.Delete(final); File.Move(part,final); return final;
    } catch(InvalidDataException) { if(File.Exists(part))File.Delete(part); throw; }
  }
}
public class SetupWindow : Form {
  Label status; ProgressBar bar; Button start,cancel; CancellationTokenSource stopping;
  bool busy;
  public SetupWindow() {
    Text="sendCAM 온라인 설치"; ClientSize=new Size(480,300); StartPosition=FormStartPosition.CenterScreen; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; BackColor=Color.White; Font=new Font("맑은 고딕",10F); AutoScaleMode=AutoScaleMode.Dpi;
    var title=new Label{Text="sendCAM",Font=new Font("맑은 고딕",23F,FontStyle.Bold),ForeColor=Color.FromArgb(255,45,85),Location=new Point(28,24),Size=new Size(400,48)};
    var copy=new Label{Text="최신 버전을 다운로드하고 설치합니다.\n인터넷 연결이 필요합니다.",Location=new Point(30,88),Size=new Size(420,48)};
    status=new Label{Text="다운로드 후 파일을 검증합니다.",Location=new Point(30,151),Size=new Size(420,42)}; bar=new ProgressBar{Location=new Point(30,201),Size=new Size(420,8)};
    start=new Button{Text="다운로드 및 설치",Location=new Point(270,235),Size=new Size(180,38),BackColor=Color.FromArgb(255,45,85),ForeColor=Color.White,FlatStyle=FlatStyle.Flat}; start.FlatAppearance.BorderSize=0;
    cancel=new Button{Text="닫기",Location=new Point(160,235),Size=new Size(98,38),FlatStyle=FlatStyle.Flat};
    Controls.AddRange(new Control[]{title,copy,status,bar,start,cancel});
    start.Click+=async(sender,e)=>{ await Run(); };
    cancel.Click+=delegate{ if(busy){stopping.Cancel();status.Text="취소 중…";}else Close(); };
    // Closing during a run is vetoed and becomes a cancellation request. Once Run finishes, the
    // window closes normally.
    FormClosing+=delegate(object sender,FormClosingEventArgs e){ if(busy){stopping.Cancel();e.Cancel=true;status.Text="취소 중…";} };
  }
  async Task Run() {
    busy=true; start.Enabled=false; cancel.Text="취소"; stopping=new CancellationTokenSource(); bar.Value=0;
    try {
      status.Text="최신 버전 확인 중…";
      // The awaits resume on the UI thread, so the control updates after them run there.
      ReleaseInfo release=await Task.Run(delegate(){ return Package.Latest(); });
      stopping.Token.ThrowIfCancellationRequested();
      // Releases older than this build are refused.
      if(new Version(release.version) < new Version(BuildVersion.Value)) throw new IOException("새 설치 패키지를 준비 중입니다. 잠시 후 다시 시도하세요.");
      status.Text=release.version+" · "+(release.size/1000000)+"MB 다운로드 중…";
      // Created on the UI thread, Progress<int> posts each report back to it, so this.Progress can
      // set the bar directly.
      IProgress<int> progress=new Progress<int>(this.Progress);
      string installer=await Task.Run(delegate(){ return Package.Download(release,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"sendCAM","Downloads"),progress.Report,stopping.Token); });
      stopping.Token.ThrowIfCancellationRequested();
      status.Text="파일 검증 완료";
      // This is cleared before the prompt because the later Close() would otherwise be vetoed by
      // the FormClosing handler.
      busy=false;
      if(MessageBox.Show(this,"sendCAM과 OBS 등 카메라를 사용하는 프로그램을 종료한 뒤 설치를 진행하세요.\n설치 프로그램을 실행할까요?","설치 준비 완료",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)==DialogResult.OK) { Process.Start(new ProcessStartInfo(installer){UseShellExecute=true}); Close(); }
    } catch(OperationCanceledException) { status.Text="취소했습니다. 다시 시도하면 이어받습니다."; }
    catch(Exception ex) { status.Text=ex.Message; }
    finally { busy=false; if(!IsDisposed){start.Enabled=true;start.Text="다시 확인 / 설치";cancel.Text="닫기";} stopping.Dispose(); }
  }

  /// <summary>
  /// The value is clamped because ProgressBar.Value throws outside its 0–100 range.
  /// </summary>
  void Progress(int v){ bar.Value=Math.Max(0,Math.Min(100,v)); }
  /// <summary>
  /// TLS 1.2 is set for all HttpWebRequest connections before any request is made.
  /// </summary>
  [STAThread] public static void Main(){ ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new SetupWindow()); }
}
