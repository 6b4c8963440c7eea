/*
 * Lists nine icon identifiers as a plain enum with no attached behavior.
 */
namespace Icons;


internal enum TimelineIcon
{
    Play,
    Pause,
    Plus,
    Trash,
    Loop,
    Magnet,
    PackLeft,
    ArrowUp,
    ArrowDown
}
