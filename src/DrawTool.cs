/*
 * Lists the ten drawing tools as named values of one enum.
 */
namespace CaptureToText
{
    internal enum DrawTool
    {
        Pen, Marker, Line, Arrow, Rect, Oval, Text, ColorPick, Number, Blur
    }
}
