/*
 * Declares callbacks for starting, updating progress on, and ending a GIF recording.
 */
namespace CaptureToText
{
    internal interface IGifRecordingChrome
    {
        void BeginGifRecording(GifPreset preset);
        void UpdateGifProgress(int current, int total, GifPreset preset);
        void EndGifRecording();
    }
}
