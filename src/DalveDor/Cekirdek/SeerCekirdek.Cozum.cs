/*
 * Declares two internal enums, so an unassigned value of either type equals its first member.
 */
namespace DalveDor.Cekirdek
{
    internal enum BelgeTipi
    {
        Bilinmiyor,
        Parca,
        Montaj,
        Acinim
    }

    internal enum CozumYolu
    {
        Dogrudan,
        Onek,
        DosyaAdi,
        Bulunamadi
    }
}
