/*
 * Six named audio channels for the workshop, ranging from interface sounds through weather and
 * machinery to music.
 */
namespace CysaVik
{
    public enum WorkshopAudioBus
    {
        UI,
        Ambience,
        Weather,
        World,
        Machinery,
        Music
    }
}
