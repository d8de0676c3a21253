// Stand-in host: the user's eyes, mouse and keyboard on the command line (to come).
namespace Rhino.Runtime;

public static partial class Host
{
    static bool? Input(string verb, string[] args, string rest) => null;
    internal static void Shown(Eto.Forms.Control control, Eto.Drawing.Size size) { }
}
