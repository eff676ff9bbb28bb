/*
 * Names the two overlay modes: markup and text extraction.
 */
namespace CaptureToText
{
    internal enum OverlayMode { Markup, TextExtract }
}
