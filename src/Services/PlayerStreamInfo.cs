/*
 * Holds one immutable snapshot of a played stream's video, audio, input-rate and frame-decoding
 * statistics, compared by value as a record.
 */
namespace Cyvofen.Windows.Services;

public sealed record PlayerStreamInfo(
    int Width,
    int Height,
    string VideoCodec,
    double Fps,
    int VideoBitrateKbps,
    string AudioCodec,
    int AudioChannels,
    int AudioRate,
    int AudioBitrateKbps,
    string AudioLanguage,
    double InputKbps,
    int LostBuffers,
    int DecodedFrames,
    int DroppedFrames,
    string Host,
    string Note);
