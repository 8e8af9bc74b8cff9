/*
 * Declares a private record for this pane, holding a name, a path and two flags; instances compare
 * by value.
 */
namespace AldaNo.UI.Components;

public partial class DaxQueryModelPane
{
    private record ModelItem(string Name, string OpenPath, bool IsTmdl, bool Exists);
}
