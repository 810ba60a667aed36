// Stand-in for the vendor's update servers (vendor.example and downloads.vendor.example), which can't be
// had here. Used as an http proxy, it answers "CONNECT <host>:443" with 200, then TLS with the given
// certificate, and serves GET from ROOT/<host>/<path>: a file whole or from "Range: bytes=N-", 404 when
// absent, and a 302 to the URL held in "<path>.location" when that file is there.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
public class StubServer {
  readonly TcpListener listener; readonly string root; readonly X509Certificate2 cert;
  public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
  public StubServer(string root, string certFile, int port) {
    this.root=root; cert=new X509Certificate2(certFile,"");
    listener=new TcpListener(IPAddress.Loopback,port); listener.Start();
    new Thread(delegate(){ while(true){ TcpClient c=listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(delegate{ Serve(c); }); } }){IsBackground=true}.Start();
  }
  void Serve(TcpClient c) {
    using(c) try {
      Stream s=c.GetStream();
      string host=Head(s)[0].Split(' ')[1].Split(':')[0];
      Send(s,"200 Connection established","");
      SslStream tls=new SslStream(s); tls.AuthenticateAsServer(cert,false,SslProtocols.Tls12,false);
      while(true) Answer(tls,host,Head(tls));
    } catch(Exception) {}
  }
  void Answer(Stream s, string host, string[] head) {
    string file=Path.Combine(root,host)+Uri.UnescapeDataString(head[0].Split(' ')[1]);
    if(File.Exists(file+".location")) { Send(s,"302 Found","Location: "+File.ReadAllText(file+".location").Trim()+"\r\nContent-Length: 0\r\n"); return; }
    if(!File.Exists(file)) { Send(s,"404 Not Found","Content-Length: 0\r\n"); return; }
    long len=new FileInfo(file).Length, from=0;
    foreach(string h in head) if(h.StartsWith("Range: bytes=",StringComparison.OrdinalIgnoreCase)) from=long.Parse(h.Substring(13).TrimEnd('-'));
    if(from>0) Send(s,"206 Partial Content","Content-Range: bytes "+from+"-"+(len-1)+"/"+len+"\r\nContent-Length: "+(len-from)+"\r\n");
    else Send(s,"200 OK","Content-Length: "+len+"\r\n");
    using(FileStream f=File.OpenRead(file)) { f.Position=from; f.CopyTo(s); }
  }
  static void Send(Stream s, string status, string headers) {
    byte[] b=Encoding.ASCII.GetBytes("HTTP/1.1 "+status+"\r\n"+headers+"\r\n"); s.Write(b,0,b.Length);
  }
  static string[] Head(Stream s) {
    var t=new StringBuilder(); int b;
    while(!t.ToString().EndsWith("\r\n\r\n")) { if((b=s.ReadByte())<0) throw new IOException("closed"); t.Append((char)b); }
    return t.ToString().Split(new[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries);
  }
  public static void Main(string[] args) {
    Console.WriteLine("stand-in update server on 127.0.0.1:"+new StubServer(args[0],args[1],int.Parse(args[2])).Port);
    Thread.Sleep(Timeout.Infinite);
  }
}
