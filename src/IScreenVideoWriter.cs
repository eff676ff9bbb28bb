/*
 * Declares a disposable writer that accepts bitmap frames and reports its count and limit.
 */
using System;
using System.Drawing;

namespace CaptureToText
{
    internal interface IScreenVideoWriter : IDisposable
    {
        void AddFrame(Bitmap source);
        int FrameCount { get; }
        bool LimitReached { get; }
    }
}
