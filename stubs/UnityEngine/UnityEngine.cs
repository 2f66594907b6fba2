// A plain stand-in for the Unity engine, which can't be had here: only the members that
// GifRecorder.cs and the example host call, working on pixels held in memory. It is not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Objects made and not yet destroyed: what the engine keeps in memory until Destroy.</summary>
        public static int Live { get; private set; }
        bool destroyed;

        public Object() { Live++; }

        public static void Destroy(Object obj)
        {
            if (obj != null && !obj.destroyed) { obj.destroyed = true; Live--; }
        }
    }

    public class MonoBehaviour : Object
    {
        readonly List<IEnumerator> routines = new List<IEnumerator>();

        /// <summary>Runs the routine up to its first yield at once, as Unity does.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) routines.Add(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            routines.Remove(routine);
        }

        /// <summary>The host calls this once a frame: every running routine goes on to its next yield.</summary>
        public void StepCoroutines()
        {
            foreach (IEnumerator routine in routines.ToArray())
            {
                if (routines.Contains(routine) && !routine.MoveNext()) routines.Remove(routine);
            }
        }
    }

    public class Camera
    {
        public RenderTexture targetTexture;
        public int pixelWidth => targetTexture.width;
        public int pixelHeight => targetTexture.height;
    }

    public class RenderTexture
    {
        public static RenderTexture active;
        public readonly int width;
        public readonly int height;
        /// <summary>What the camera rendered, width × height, row 0 at the bottom as in Unity.</summary>
        public readonly Color32[] pixels;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }
    }

    public class Texture2D : Object
    {
        readonly int width;
        readonly int height;
        readonly Color32[] pixels;
        public FilterMode filterMode;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        /// <summary>Copies the source area of RenderTexture.active to (destX, destY); what lies outside either is left.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height)
                        pixels[dx + dy * width] = from.pixels[sx + sy * from.width];
                }
            }
        }

        /// <summary>Unity uploads the pixels to the GPU here; there is none.</summary>
        public void Apply()
        {
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])pixels.Clone();
        }

        public byte[] EncodeToPNG()
        {
            using (var image = new Image<Rgba32>(width, height))
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        Color32 c = pixels[x + (height - 1 - y) * width];
                        image[x, y] = new Rgba32(c.r, c.g, c.b, c.a);
                    }
                }
                var png = new MemoryStream();
                image.SaveAsPng(png);
                return png.ToArray();
            }
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public enum TextureFormat { RGBA32 }

    public enum FilterMode { Point }

    public enum KeyCode { Escape }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Time
    {
        static readonly DateTime started = Process.GetCurrentProcess().StartTime;

        public static float realtimeSinceStartup => (float)(DateTime.Now - started).TotalSeconds;
    }

    public static class Input
    {
        static KeyCode[] keysDown = new KeyCode[0];

        /// <summary>The host reports the keys that went down in the frame it is about to run.</summary>
        public static void SetKeysDown(params KeyCode[] keys)
        {
            keysDown = keys;
        }

        public static bool GetKeyDown(KeyCode key) => Array.IndexOf(keysDown, key) >= 0;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Application
    {
        /// <summary>There is no desktop here to open the file with: prints what it would open.</summary>
        public static void OpenURL(string url) => Console.WriteLine("Would open: " + url);
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    public class HideInInspector : Attribute
    {
    }
}
