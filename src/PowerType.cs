/*
 * Nine powers; None comes first, so it is 0, the enum's default value.
 */
namespace Collapse
{
    public enum PowerType
    {
        None,
        WizardWhite,
        WizardGreen,
        WizardBlue,
        WizardGold,
        WizardRed,
        Undo,
        Bomb,
        MagicPowder
    }
}
