// Stand-in for the installer that the update server serves: prints the file it was started from, and exits.
public static class Installer {
  public static void Main() { System.Console.WriteLine("stand-in installer started from " + typeof(Installer).Assembly.Location); }
}
