/*
 * Lists tax code names in the 'none' and 'vatN' form used on cart lines.
 */
namespace Brarovo.Front.Api.PayKeeperSbp
{
    public enum Tax
    {
        none,
        vat0,
        vat5,
        vat7,
        vat10,
        vat18,
        vat22,
        vat105,
        vat107,
        vat110,
        vat118,
        vat122
    }
}
