/*
 * Names the kind of file that icons are read from.
 */
namespace IconExtractor.Enums
{
    public enum IconType
    {
        EXE,
        DLL,
        ICON
    }
}
