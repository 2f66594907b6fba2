using System;
using System.Diagnostics;
using System.IO;
using LineCut.GifEncoder;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UnityEngine;
using Xunit;

// Each test joins GifRecorder as the host does: it draws into the camera's texture, calls
// OnPostRender, hands keys to Input and steps the coroutines.
public class RecorderTests
{
    /// <summary>
    /// The two colours sit far apart, so even after quantizing they stay within the tolerances
    /// checked below.
    /// </summary>
    static readonly Color32 Red = new Color32(220, 20, 30, 255);
    static readonly Color32 Blue = new Color32(10, 40, 200, 255);

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder and
    /// recorder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    readonly Camera camera = new Camera();
    readonly GifRecorder recorder;

    public RecorderTests()
    {
        // Each texture has its own size (6×4, 5×8, 8×6), so a snapshot's size shows which texture
        // it came from.
        recorder = new GifRecorder
        {
            mainCamera = camera,
            cameraRenderTexture = new RenderTexture(6, 4, 24),
            ScreenshotcameraRenderTexture = new RenderTexture(5, 8, 24),
            TshirtScreenShotTexture = new RenderTexture(8, 6, 24),
        };
        camera.targetTexture = recorder.cameraRenderTexture;
        // Input is static and shared between tests, so any key left down by an earlier test is
        // cleared here.
        Input.SetKeysDown();
    }

    /// <summary>Red on the upper half, blue below; Unity's row 0 is the bottom.</summary>
    static void Draw(RenderTexture target)
    {
        for (int y = 0; y < target.height; y++)
            for (int x = 0; x < target.width; x++)
                target.pixels[x + y * target.width] = y >= target.height / 2 ? Red : Blue;
    }

    void Frame()
    {
        Draw(camera.targetTexture);
        recorder.OnPostRender();
        recorder.StepCoroutines();
    }

    void RunUntilDone()
    {
        var clock = Stopwatch.StartNew();
        while ((recorder.isRecording || recorder.isEncoding) && clock.Elapsed.TotalSeconds < 20) Frame();
        Assert.False(recorder.isRecording || recorder.isEncoding);
    }

    /// <summary>Top row red, bottom row blue, each channel within tolerance of what was drawn.</summary>
    static void AssertUpright(ImageFrame<Rgba32> frame, int tolerance)
    {
        for (int x = 0; x < frame.Width; x++)
        {
            // ImageSharp's row 0 is the top, so red there means the bottom-up engine rows were
            // turned upright.
            AssertClose(Red, frame[x, 0], tolerance);
            AssertClose(Blue, frame[x, frame.Height - 1], tolerance);
        }
    }

    static void AssertClose(Color32 expected, Rgba32 actual, int tolerance)
    {
        Assert.InRange(actual.R, expected.r - tolerance, expected.r + tolerance);
        Assert.InRange(actual.G, expected.g - tolerance, expected.g + tolerance);
        Assert.InRange(actual.B, expected.b - tolerance, expected.b + tolerance);
    }

    [Fact]
    public void RecordingOneFrameWritesALoopingUprightGif()
    {
        string path = Path.Combine(folder, "one.gif");
        // Live is counted before and after, so every Object made while recording must have been
        // destroyed.
        int live = UnityEngine.Object.Live;
        // One second at one frame per second gives a single frame of 6×4, sampled at 10.
        recorder.StartRecording(path, 1, 1, 6, 4, 10);
        RunUntilDone();

        Assert.Equal(live, UnityEngine.Object.Live);
        Assert.Equal(100f, recorder.encodingProgressPercent);
        using var image = Image.Load<Rgba32>(path);
        Assert.Equal(1, image.Frames.Count);
        Assert.Equal((6, 4), (image.Width, image.Height));
        // GIF delays are in hundredths of a second, so 100 is one second per frame; a repeat count
        // of 0 loops forever.
        Assert.Equal(100, image.Frames.RootFrame.Metadata.GetGifMetadata().FrameDelay);
        Assert.Equal(0, image.Metadata.GetGifMetadata().RepeatCount);
        AssertUpright(image.Frames.RootFrame, 8);
    }

    [Fact]
    public void RecordingStoppedByTheTimeLimitSkipsFramesNeverCaptured()
    {
        string path = Path.Combine(folder, "short.gif");
        // One second at 3 fps leaves room for three frames, but sleeping past the limit after one
        // frame leaves a slot uncaptured, so the file must hold only 2.
        recorder.StartRecording(path, 1, 3, 6, 4, 10);
        Frame();
        System.Threading.Thread.Sleep(1100);
        RunUntilDone();

        using var image = Image.Load<Rgba32>(path);
        Assert.Equal(2, image.Frames.Count);
    }

    [Fact]
    public void EscapeCancelsRecordingAndEncoding()
    {
        string recording = Path.Combine(folder, "recording.gif");
        recorder.StartRecording(recording, 5, 12, 6, 4, 10);
        Frame();
        // The key is down only in the frame that follows.
        Input.SetKeysDown(KeyCode.Escape);
        Frame();
        Assert.False(recorder.isRecording);
        Assert.False(File.Exists(recording));

        Input.SetKeysDown();
        string encoding = Path.Combine(folder, "encoding.gif");
        recorder.StartRecording(encoding, 1, 2, 6, 4, 10);
        var clock = Stopwatch.StartNew();
        while (!recorder.isEncoding && clock.Elapsed.TotalSeconds < 5) Frame();
        Assert.True(recorder.isEncoding);
        // Progress is noted so the test can check it stays frozen once Escape cancels the
        // encoding.
        float progress = recorder.encodingProgressPercent;
        Input.SetKeysDown(KeyCode.Escape);
        Frame();
        Input.SetKeysDown();
        // A further frame with no key checks that encoding stays stopped instead of picking up
        // again.
        Frame();
        Assert.False(recorder.isEncoding);
        Assert.Equal(progress, recorder.encodingProgressPercent);
        Assert.False(File.Exists(encoding));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SnapshotWritesAnUprightPngAndPointsTheCameraBack(bool tshirt)
    {
        string path = Path.Combine(folder, "snapshot.png");
        RenderTexture texture = tshirt ? recorder.TshirtScreenShotTexture : recorder.ScreenshotcameraRenderTexture;
        // The camera is pointed at the snapshot texture before the save call, as the example host
        // does.
        camera.targetTexture = texture;
        if (tshirt) recorder.SaveGifScreenshot1(path);
        else recorder.SaveGifScreenshot(path);
        // Counting after the save call means that objects made during the following frame must all
        // be destroyed.
        int live = UnityEngine.Object.Live;
        Frame();

        Assert.Equal(live, UnityEngine.Object.Live);
        using var image = Image.Load<Rgba32>(path);
        Assert.Equal((texture.width, texture.height), (image.Width, image.Height));
        // PNG is lossless, so the colours must match exactly.
        AssertUpright(image.Frames.RootFrame, 0);
        // Once the snapshot is taken, the camera must be drawing into the recording texture again.
        Assert.Same(recorder.cameraRenderTexture, camera.targetTexture);
    }
}
