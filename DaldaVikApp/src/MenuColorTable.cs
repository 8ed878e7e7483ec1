/*
 * Supplies the tray menu's colours. The drop-down and image margin are flat card colour, since all
 * three gradient stops match, and hovered items get an accent border over paper.
 */
namespace DaldaVik.App;

/// <summary>The tray menu's colours, taken from <see cref="Theme"/>.</summary>
internal sealed class MenuColorTable : ProfessionalColorTable
{
    public override Color ToolStripDropDownBackground => Theme.Card;
    public override Color ImageMarginGradientBegin => Theme.Card;
    public override Color ImageMarginGradientMiddle => Theme.Card;
    public override Color ImageMarginGradientEnd => Theme.Card;
    public override Color MenuBorder => Theme.Line;
    public override Color MenuItemBorder => Theme.Accent;
    public override Color MenuItemSelected => Theme.Paper;
    public override Color SeparatorDark => Theme.Line;
    public override Color SeparatorLight => Theme.Card;
    public override Color CheckBackground => Theme.Paper;
}
