/*
 * Declares four public enums with explicit values, each placing its first-listed member at zero,
 * so an unassigned field of any of these types equals that member.
 */
namespace Seer.Ortak
{
    public enum SegmentTipi
    {
        Bilinmiyor = 0,
        Cizgi = 1,
        Yay = 2,
        Daire = 3,
        Elips = 4,
        Spline = 5
    }

    public enum CevrimRolu { Bilinmiyor = 0, DisKontur = 1, IcKontur = 2, Acik = 3 }
    public enum IcSekilTipi { Bilinmiyor = 0, Daire = 1, Slot = 2, Cokgen = 3, Karisik = 4 }
    public enum BukumYonu { Belirsiz = 0, Yukari = 1, Asagi = 2 }
}
