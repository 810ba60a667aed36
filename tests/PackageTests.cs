/*
 * Tests for the Package class that fetches, checks and saves release installers. RuleTests calls
 * Validate, Parse and Verify directly with hand-made values. ServerTests starts a StubServer in a
 * fresh temp folder and routes web requests through it as a proxy. It then places channel files,
 * installers and ".location" redirect files under that folder, so Latest and Download run against
 * local files. Each ServerTests test gets its own server, folder and payload, and Dispose deletes
 * the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;
public class RuleTests {
  const string Url = "https://vendor.example/downloads/sendCAM-0.4.3-setup.exe", Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
  /// <summary>
  /// Each row changes one field of a valid release. Validate accepts only https on the two official
  /// hosts, with no port, user info, query or fragment. It also needs a file name that carries the
  /// version, a lowercase hex hash, and a size above 0. 1999999999 passes and 2000000000 fails. The
  /// last row shows that a two-part version is refused even when the name matches it.
  /// </summary>
  [Theory]
  [InlineData(true, Url, Hash, 10L, "0.4.3")]
  [InlineData(true, "https://downloads.vendor.example/downloads/sendCAM-0.4.3-setup.exe", Hash, 1999999999L, "0.4.3")]
  [InlineData(false, "http://vendor.example/downloads/sendCAM-0.4.3-setup.exe", Hash, 10L, "0.4.3")]
  [InlineData(false, "https://vendor.example:8443/downloads/sendCAM-0.4.3-setup.exe", Hash, 10L, "0.4.3")]
  [InlineData(false, "https://user@vendor.example/downloads/sendCAM-0.4.3-setup.exe", Hash, 10L, "0.4.3")]
  [InlineData(false, "https://elsewhere.example/downloads/sendCAM-0.4.3-setup.exe", Hash, 10L, "0.4.3")]
  [InlineData(false, Url + "?x=1", Hash, 10L, "0.4.3")]
  [InlineData(false, Url + "#x", Hash, 10L, "0.4.3")]
  [InlineData(false, "https://vendor.example/downloads/sendCAM-0.4.2-setup.exe", Hash, 10L, "0.4.3")]
  [InlineData(false, Url, "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF", 10L, "0.4.3")]
  [InlineData(false, Url, Hash, 0L, "0.4.3")]
  [InlineData(false, Url, Hash, 2000000000L, "0.4.3")]
  [InlineData(false, "https://vendor.example/downloads/sendCAM-0.4-setup.exe", Hash, 10L, "0.4")]
  public void ValidateKeepsEachRule(bool valid, string url, string sha256, long size, string version) {
    var r = new ReleaseInfo { version = version, url = url, sha256 = sha256, size = size };
    if (valid) Package.Validate(r); else Assert.Throws<InvalidDataException>(() => Package.Validate(r));
  }
  [Fact]
  public void ParseReadsTheReleaseAndRefusesALargeBody() {
    string json = "{\"version\":\"0.4.3\",\"url\":\"" + Url + "\",\"sha256\":\"" + Hash + "\",\"size\":10}";
    ReleaseInfo r = Package.Parse(Encoding.UTF8.GetBytes(json));
    Assert.Equal(new object[] { "0.4.3", Url, Hash, 10L }, new object[] { r.version, r.url, r.sha256, r.size });
    // Padding with spaces keeps the JSON valid, so the refusal of the 65537-byte body comes from
    // its length alone.
    Assert.Throws<InvalidDataException>(() => Package.Parse(Encoding.UTF8.GetBytes(json.PadRight(65537))));
  }
  [Fact]
  public void VerifyChecksSizeAndHash() {
    string file = Path.GetTempFileName();
    File.WriteAllText(file, "setup");
    var r = new ReleaseInfo { size = 5, sha256 = ServerTests.Hex(File.ReadAllBytes(file)) };
    Assert.True(Package.Verify(file, r));
    Assert.False(Package.Verify(file, new ReleaseInfo { size = 6, sha256 = r.sha256 }));
    Assert.False(Package.Verify(file, new ReleaseInfo { size = 5, sha256 = Hash }));
    File.Delete(file);
    // A missing file makes Verify return false rather than throw.
    Assert.False(Package.Verify(file, r));
  }
}
// Package against the stand-in server, reached through the proxy setting as Mono reads http_proxy.
public class ServerTests : IDisposable {
  const string Name = "sendCAM-0.4.3-setup.exe";
  /// <summary>
  /// The "downloads" folder sits beside the host folders such as "downloads.vendor.example", so
  /// saved files never overlap what the server serves.
  /// </summary>
  readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), folder;
  readonly byte[] data = new byte[1000000];
  readonly ReleaseInfo release;
  public ServerTests() {
    // The fixed seed gives the same million bytes on every run.
    new Random(1).NextBytes(data);
    // With port 0 the system picks a free port, and server.Port reads it back for the proxy.
    var server = new StubServer(root, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cert.p12"), 0);
    WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", server.Port);
    folder = Path.Combine(root, "downloads");
    Put("downloads.vendor.example/downloads/" + Name, data);
    release = new ReleaseInfo { version = "0.4.3", url = "https://downloads.vendor.example/downloads/" + Name, sha256 = Hex(data), size = data.Length };
  }
  public void Dispose() { Directory.Delete(root, true); }
  /// <summary>
  /// Lowercase with no dashes, the form Validate requires.
  /// </summary>
  public static string Hex(byte[] b) { return BitConverter.ToString(SHA256.Create().ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
  void Put(string path, byte[] bytes) {
    string file = Path.Combine(root, path); Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllBytes(file, bytes);
  }
  void Publish(string host, ReleaseInfo r) {
    using (var m = new MemoryStream()) { new DataContractJsonSerializer(typeof(ReleaseInfo)).WriteObject(m, r); Put(host + "/downloads/channel-v2.json", m.ToArray()); }
  }
  /// <summary>
  /// The list's Add method is the progress callback, so each reported percentage is recorded.
  /// </summary>
  string Download(CancellationToken cancel, List<int> seen = null) { return Package.Download(release, folder, (seen ?? new List<int>()).Add, cancel); }
  [Fact]
  public void LatestReadsTheChannelAndFallsBackToTheSecondHost() {
    // With no channel file on either host, both requests get a 404, and Latest throws.
    Assert.Throws<IOException>(() => Package.Latest());
    // The first host's channel is unreadable, so the second host's release is returned. Once the
    // first host has a valid channel, its 0.5.0 release wins.
    Put("vendor.example/downloads/channel-v2.json", Encoding.UTF8.GetBytes("{"));
    Publish("downloads.vendor.example", release);
    Assert.Equal(release.url, Package.Latest().url);
    Publish("vendor.example", new ReleaseInfo { version = "0.5.0", url = "https://vendor.example/downloads/sendCAM-0.5.0-setup.exe", sha256 = release.sha256, size = 1 });
    Assert.Equal("0.5.0", Package.Latest().version);
  }
  [Fact]
  public void DownloadWritesTheVerifiedFileAndDropsABadOne() {
    var seen = new List<int>();
    string file = Download(CancellationToken.None, seen);
    Assert.Equal(folder, Path.GetDirectoryName(file));
    Assert.True(Package.Verify(file, release));
    Assert.Equal(100, seen.Last());
    // An all-zero hash cannot match the payload, so Download must refuse the file and leave no
    // ".part" behind.
    release.sha256 = new string('0', 64);
    Assert.Throws<InvalidDataException>(() => Download(CancellationToken.None));
    Assert.Empty(Directory.GetFiles(folder, "*.part"));
  }
  [Fact]
  public void DownloadResumesAPartialFile() {
    Directory.CreateDirectory(folder);
    // The part file is named after the installer and its hash. 900000 of 1000000 bytes is 90%, so
    // a resumed download reports at least 90 first.
    File.WriteAllBytes(Path.Combine(folder, Name + "." + release.sha256 + ".part"), data.Take(900000).ToArray());
    var seen = new List<int>();
    Assert.True(Package.Verify(Download(CancellationToken.None, seen), release));
    Assert.True(seen[0] >= 90, "first report " + seen[0]);
  }
  [Fact]
  public void CancelKeepsThePartForTheNextTry() {
    var stop = new CancellationTokenSource();
    // Cancelling at the first progress report stops the download partway, leaving a shorter
    // ".part" that the next call finishes.
    Assert.Throws<OperationCanceledException>(() => Package.Download(release, folder, v => stop.Cancel(), stop.Token));
    Assert.True(new FileInfo(Directory.GetFiles(folder, "*.part").Single()).Length < data.Length);
    Assert.True(Package.Verify(Download(CancellationToken.None), release));
  }
  [Fact]
  public void RedirectsAreFollowedOnlyToTheOfficialHosts() {
    string moved = "vendor.example/downloads/" + Name + ".location";
    release.url = "https://vendor.example/downloads/" + Name;
    Put(moved, Encoding.ASCII.GetBytes("https://downloads.vendor.example/downloads/" + Name));
    string file = Download(CancellationToken.None);
    Assert.True(Package.Verify(file, release));
    File.Delete(file);
    Put(moved, Encoding.ASCII.GetBytes("https://elsewhere.example/downloads/" + Name));
    // A redirect to a host outside the two official ones is refused with this message.
    Assert.Equal("공식 서버 주소가 아닙니다.", Assert.Throws<InvalidDataException>(() => Download(CancellationToken.None)).Message);
    // Redirecting to the same URL loops until Download's redirect limit is reached.
    Put(moved, Encoding.ASCII.GetBytes(release.url));
    Assert.Equal("서버 이동 횟수 초과", Assert.Throws<InvalidDataException>(() => Download(CancellationToken.None)).Message);
  }
}
