// The host's part and no more: a headless Eto application, the plug-in loaded through the
// stand-in host, and the host's command line on stdin/stdout.
using Rhino.Runtime;

var app = new Eto.Forms.Application(new HeadlessPlatform());
Host.LoadPlugIn(typeof(AssetLibrary.AssetLibraryPlugIn).Assembly);
Host.RunCommandLine(Console.In);
