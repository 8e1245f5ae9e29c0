// Stand-in for TextBox.PlaceholderText, which net48's Windows Forms lacks: the hint reaches the
// user as the box's tooltip.
namespace System.Windows.Forms;

public static class PlaceholderTextStandIn
{
    static readonly ToolTip Hints = new();

    extension(TextBox box)
    {
        public string PlaceholderText { get => Hints.GetToolTip(box); set => Hints.SetToolTip(box, value); }
    }
}
