/*
 * Declares an internal enum of four members, numbered zero to three in declaration order.
 */
using Seer.Ortak;

namespace DalveDor.Cikti
{
    internal enum DxfTip
    {
        Cizgi,
        Yay,
        Daire,
        Poligon
    }
}
