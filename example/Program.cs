// Plays the host's part that Unity has for GifRecorder: makes what the inspector hands in, then
// runs frames (a key, drawing, OnPostRender, coroutines) on the engine stand-in.
using System;
using System.Threading;
using LineCut.GifEncoder;
using UnityEngine;

static class Program
{
    const string Usage = "usage: record <file.gif> <seconds> <fps> <width> <height> <sampleSize>\n"
        + "       screenshot <file.png> <width> <height>\n"
        + "       tshirt <file.png> <width> <height>\n"
        + "While recording or encoding, a key pressed in the terminal is handed on as Escape.";

    static Camera camera;
    static GifRecorder recorder;
    static bool escaped;

    static int Main(string[] args)
    {
        // Recording needs exactly 7 arguments and a snapshot exactly 4; every argument after the
        // file name must be an integer.
        bool record = args.Length == 7 && args[0] == "record";
        bool snapshot = args.Length == 4 && (args[0] == "screenshot" || args[0] == "tshirt");
        // The numbers start at args[2]; Math.Max keeps the size from going negative when fewer
        // than 2 arguments are given.
        int[] numbers = new int[Math.Max(0, args.Length - 2)];
        bool readable = true;
        for (int i = 0; i < numbers.Length; i++) readable &= int.TryParse(args[i + 2], out numbers[i]);
        if (!readable || !(record || snapshot))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        string file = args[1];
        // For "record a.gif 5 10 320 240 10", numbers is [5,10,320,240,10], so width is
        // numbers[2]; for a snapshot, numbers is [320,240].
        int width = numbers[record ? 2 : 0], height = numbers[record ? 3 : 1];
        camera = new Camera();
        recorder = new GifRecorder
        {
            mainCamera = camera,
            cameraRenderTexture = new RenderTexture(width, height, 24),
            ScreenshotcameraRenderTexture = new RenderTexture(width, height, 24),
            TshirtScreenShotTexture = new RenderTexture(width, height, 24),
        };
        // Recording draws into this texture; the snapshot branches point the camera elsewhere
        // before saving.
        camera.targetTexture = recorder.cameraRenderTexture;

        if (args[0] == "screenshot")
        {
            camera.targetTexture = recorder.ScreenshotcameraRenderTexture;
            recorder.SaveGifScreenshot(file);
            // A single frame has to run so the drawing and OnPostRender happen before the file is
            // written.
            RunFrame();
        }
        else if (args[0] == "tshirt")
        {
            camera.targetTexture = recorder.TshirtScreenShotTexture;
            recorder.SaveGifScreenshot1(file);
            RunFrame();
        }
        else
        {
            // The order is seconds, fps, width, height, sampleSize.
            recorder.StartRecording(file, numbers[0], numbers[1], width, height, numbers[4]);
            while (recorder.isRecording || recorder.isEncoding)
            {
                RunFrame();
                // "\r" returns to the start of the line, and PadRight(30) covers the tail of a
                // longer earlier message.
                if (recorder.isRecording) Console.Write($"\rrecording, {recorder.timeLeftAnimating:0.0} s left".PadRight(30));
                else if (recorder.isEncoding) Console.Write($"\rencoding, {recorder.encodingProgressPercent:0}%".PadRight(30));
                Thread.Sleep(16);
            }
            Console.WriteLine(escaped ? "\ncancelled" : "\nsaved " + file);
        }
        return 0;
    }

    /// <summary>One engine frame: the key, the scene drawn into the camera's target, OnPostRender, coroutines.</summary>
    static void RunFrame()
    {
        // Console.KeyAvailable throws when input is redirected, so it is asked only on a real
        // terminal.
        bool key = !Console.IsInputRedirected && Console.KeyAvailable;
        if (key)
        {
            // Reading the key with intercept consumes it, so it doesn't echo or count again in the
            // next frame.
            Console.ReadKey(true);
            escaped = true;
            Input.SetKeysDown(KeyCode.Escape);
        }
        else
        {
            // Passing no keys clears last frame's Escape, so GetKeyDown is true in one frame only.
            Input.SetKeysDown();
        }
        // OnPostRender reads what was just drawn, so drawing must come first.
        DrawScene(camera.targetTexture);
        recorder.OnPostRender();
        recorder.StepCoroutines();
    }

    /// <summary>
    /// Stands in for the renderer: red at the top to blue at the bottom, and a white square that
    /// crosses from left to right every two seconds.
    /// </summary>
    static void DrawScene(RenderTexture target)
    {
        int w = target.width, h = target.height, side = Math.Max(1, h / 4);
        // The square moves w/2 pixels a second, so it crosses in two seconds; with w=320 at 3 s,
        // left is 480 % 320 = 160.
        int left = (int)(Time.realtimeSinceStartup * w / 2) % w;
        for (int y = 0; y < h; y++)
        {
            // Red runs from 0 at row 0 (the bottom) to 255 at the top; Math.Max avoids dividing by
            // zero when h is 1.
            byte red = (byte)(255 * y / Math.Max(1, h - 1));
            for (int x = 0; x < w; x++)
            {
                // With h=240, side is 60 and |y−120| < 31 covers rows 90 to 150.
                bool square = x >= left && x < left + side && Math.Abs(y - h / 2) < side / 2 + 1;
                target.pixels[x + y * w] = square ? new Color32(255, 255, 255, 255) : new Color32(red, 0, (byte)(255 - red), 255);
            }
        }
    }
}
