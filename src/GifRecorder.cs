/*
 * Records a camera's render texture into frames over a set time and writes them out as a looping
 * animated GIF. It also saves single PNG screenshots on request. StartRecording sizes a frame
 * array and sets the timing. OnPostRender then captures frames at that rate until the array fills
 * or the time runs out, and FinalizeRecording starts the SaveToGif coroutine. SaveToGif writes the
 * header, encodes one frame per Unity frame through NeuQuant colour reduction and LZW compression,
 * then writes the trailer, and Escape cancels recording or encoding.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections;



namespace LineCut.GifEncoder
{
    public class GifRecorder : MonoBehaviour
    {



        [Header("References")]
        [Tooltip("Main camera to record from.")]
        public Camera mainCamera;

        [HideInInspector]
        public int recordTimeInSeconds= 1;

        [HideInInspector]
        public int recordWidth = 512;
        [HideInInspector]
        public int recordHeight = 512;
        [HideInInspector]
        public int framesPerSecond = 12;
        [HideInInspector]
        public int sampleSize = 10;
        [HideInInspector]
        public float encodingProgressPercent = 0.0f;
        [HideInInspector]
        public bool isRecording = false;
        [HideInInspector]
        public bool isEncoding = false;
        [HideInInspector]
        public float timeLeftAnimating = 0;

        /// <summary>
        /// GetFrame reads every GIF frame from this texture, taking the recordWidth × recordHeight
        /// region from its lower-left corner, so the texture must be at least that large.
        /// </summary>
        public RenderTexture cameraRenderTexture;
        public RenderTexture ScreenshotcameraRenderTexture;
        public RenderTexture TshirtScreenShotTexture;

        /// <summary>
        /// Both values are realtime seconds, and renderEnd is set to the start plus
        /// recordTimeInSeconds.
        /// </summary>
        private float renderStart;
        private float renderEnd;
        private float lastRecordedFrame;
        private int numberOfFrames;
        private string gifFilePath;

        private int currentFrame;
        /// <summary>
        /// Minimum realtime gap between captured frames, set to 1/fps: 12 fps gives about 0.083 s.
        /// </summary>
        private float frameTime = 0.0f;

        FileStream fileStream;
        /// <summary>
        /// One slot per expected frame; StartRecording sizes it and FinishEncoding drops it.
        /// </summary>
        GifFrame[] renderedFrames;

        /// <summary>
        /// Kept so that Escape can stop the running encoder.
        /// </summary>
        IEnumerator coroutine;

        /// <summary>
        /// Both screenshot requests share this path, so two requests made before one render both
        /// write to the later path.
        /// </summary>
        string screenshotPath;
        bool getScreenshot;
        bool getTshirtScreenshot;




        /// <summary>
        /// ReadPixels copies from whatever RenderTexture.active is, so it is set first and cleared
        /// afterwards. Unity returns the pixels bottom row first, and EncodeImageData undoes that.
        /// </summary>
        Color32[] GetFrame()
        {
            RenderTexture.active = cameraRenderTexture;

            Texture2D screenShot = new Texture2D(recordWidth, recordHeight, TextureFormat.RGBA32, false);
            screenShot.filterMode = FilterMode.Point;
            screenShot.ReadPixels(new Rect(0, 0, recordWidth, recordHeight), 0, 0);
            screenShot.Apply();
            RenderTexture.active = null;
            Color32[] pixels = screenShot.GetPixels32();
            // The texture is only needed for the read, and Unity frees it only on Destroy.
            Destroy(screenShot);
            return pixels;
        }

        /// <summary>
        /// The currentFrame field is passed by ref, so the field itself advances. Once it reaches
        /// numberOfFrames the array is full and encoding starts.
        /// </summary>
        void RecordFrame(ref int currentFrame)
        {
            Color32[] pixelData = GetFrame();
            renderedFrames[currentFrame] = new GifFrame();
            renderedFrames[currentFrame].frameBuffer = pixelData;
            currentFrame++;

            if (currentFrame >= numberOfFrames) FinalizeRecording();
        }

        #region GIF Encoding
        /// <summary>
        /// Writes the low 16 bits little-endian, as GIF requires: 512 gives 0x00 then 0x02. Masking
        /// keeps each byte in 0–255, so Convert.ToByte cannot overflow.
        /// </summary>
        private void EncodeShort(int number)
        {
            fileStream.WriteByte(System.Convert.ToByte(number & 0xff));
            fileStream.WriteByte(System.Convert.ToByte((number >> 8) & 0xff));
        }

        /// <summary>
        /// Creates or overwrites the file and writes the GIF89a header, the screen size and the
        /// Netscape looping extension. The three zero bytes after the size declare no global colour
        /// table, so each frame carries its own. The loop count of 0 makes viewers repeat the
        /// animation forever.
        /// </summary>
        private void BeginGifEncoding(string filePath)
        {
            fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);

            fileStream.WriteByte((byte)'G');
            fileStream.WriteByte((byte)'I');
            fileStream.WriteByte((byte)'F');
            fileStream.WriteByte((byte)'8');
            fileStream.WriteByte((byte)'9');
            fileStream.WriteByte((byte)'a');

            EncodeShort(recordWidth);
            EncodeShort(recordHeight);

            fileStream.WriteByte(0);
            fileStream.WriteByte(0);
            fileStream.WriteByte(0);

            fileStream.WriteByte(0x21);
            fileStream.WriteByte(0xff);
            fileStream.WriteByte(11);
            WriteString("NETSCAPE2.0");
            fileStream.WriteByte(3);
            fileStream.WriteByte(1);
            EncodeShort(0);
            fileStream.WriteByte(0);
        }

        /// <summary>
        /// Writes only each char's low byte, so only ASCII text comes through unchanged.
        /// </summary>
        private void WriteString(string s)
        {
            char[] chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                fileStream.WriteByte((byte)chars[i]);
            }
        }

        /// <summary>
        /// Writes one frame as a graphic control extension, an image descriptor, a 256-entry local
        /// colour table and LZW data. Frames without pixels write nothing.
        /// </summary>
        private void EncodeImageData(int frameIndex)
        {
            // Skip empty frames
            if (frameIndex > renderedFrames.Length)
            {
                return;
            }
            if (renderedFrames[frameIndex].frameBuffer == null)
            {
                return;
            }
            if (renderedFrames[frameIndex].frameBuffer.Length < 1)
            {
                return;
            }

            fileStream.WriteByte(0x21);
            fileStream.WriteByte(0xf9);
			fileStream.WriteByte(4);
			fileStream.WriteByte(0);
            
			// The delay is in hundredths of a second and uses integer division: 12 fps gives 8,
			// which is 0.08 s per frame rather than exactly 1/12 s.
			EncodeShort(100 / framesPerSecond);
			fileStream.WriteByte(0);
            fileStream.WriteByte(0);

            // The image descriptor places the frame at the origin at full recording size.
            fileStream.WriteByte(0x2c);

            EncodeShort(0);
            EncodeShort(0);
            EncodeShort(recordWidth);
            EncodeShort(recordHeight);


            // Sets the local colour table flag with size field 7, which means 2^(7+1) = 256
            // entries, and leaves the frame non-interlaced.
            fileStream.WriteByte(0x87);

            byte[] inputPixels = new byte[3 * recordWidth * recordHeight];
            Color32[] pixelData = renderedFrames[frameIndex].frameBuffer;

            int index = 0;

            // GIF rows run top to bottom, so this starts at Unity's last row. It also drops alpha
            // and packs RGB triples.
            for (int i = recordHeight - 1; i >= 0; --i)
            {
                for (int j = 0; j < recordWidth; ++j)
                {
                    Color32 pix = pixelData[j + i * recordWidth];
                    inputPixels[index++] = pix.r;
                    inputPixels[index++] = pix.g;
                    inputPixels[index++] = pix.b;
                }
            }

            byte[] indexedPixels = new byte[inputPixels.Length / 3];
            // NeuQuant builds the palette from the RGB bytes, using the sampleSize that
            // StartRecording took from colorCompression.
            NeuQuant nq = new NeuQuant(inputPixels, inputPixels.Length, sampleSize);
            byte[] colorTab = nq.Process();

            fileStream.Write(colorTab, 0, colorTab.Length);
            // Pads the table to 768 bytes (256 × 3) so it matches the 256 entries declared by
            // 0x87.
            for (int l = 0; l < 768 - colorTab.Length; l++) fileStream.WriteByte(0);

            int k = 0;
            for (int j = 0; j < inputPixels.Length / 3; j++)
            {
                // C# evaluates arguments left to right, so the three k++ reads take r, g and b of
                // one pixel in order.
                indexedPixels[j] = (byte)nq.Map(inputPixels[k++], inputPixels[k++], inputPixels[k++]);
            }

            // Compresses the palette indices, one byte per pixel, straight into the file.
            LzwEncoder encoder = new LzwEncoder(recordWidth, recordHeight, indexedPixels, 8);
            encoder.Encode(fileStream);
        }

        /// <summary>
        /// Writes the 0x3b trailer to end the GIF. Nulling the stream and the frame array releases
        /// them before the next recording.
        /// </summary>
        private void FinishEncoding()
        {
            fileStream.WriteByte(0x3b);
            fileStream.Flush();
            fileStream.Close();
            fileStream = null;
            renderedFrames = null;
        }
        #endregion

        /// <summary>
        /// Progress is set before each frame is encoded, so the first of 36 frames reports 2.78%.
        /// Yielding after each frame spreads encoding across Unity frames and keeps the game
        /// running. isEncoding stays true until the trailer is written.
        /// </summary>
        IEnumerator SaveToGif(string filePath)
        {
            isEncoding = true;
            int frameBeingProcessed = 0;
            BeginGifEncoding(filePath);
            encodingProgressPercent = 0.0f;

            while (frameBeingProcessed < numberOfFrames)
            {
                encodingProgressPercent = ((frameBeingProcessed + 1) / (float)numberOfFrames) * 100f;
                EncodeImageData(frameBeingProcessed);
                frameBeingProcessed++;
                   
                yield return null;
                   
            }
            FinishEncoding();         
            isEncoding = false;      
        }

        /// <summary>
        /// Clearing isRecording first stops OnPostRender from capturing more frames. Slots not
        /// filled when time ran out stay as they are.
        /// </summary>
        void FinalizeRecording()
        {
            isRecording = false;  
            coroutine = SaveToGif(gifFilePath);
            StartCoroutine(coroutine);             
           
        }



        /// <summary>
        /// Sets numberOfFrames to seconds × fps, so 3 s at 12 fps gives 36 slots. Recording ends at
        /// whichever comes first: the array filling or renderEnd passing.
        /// </summary>
        public void StartRecording(string path,int secondsToRecord,int fps,int screenWidth,int screenHeight,int colorCompression)
        {
            timeLeftAnimating = secondsToRecord;
            recordTimeInSeconds = secondsToRecord;
            framesPerSecond = fps;
            recordWidth = screenWidth;
            recordHeight = screenHeight;
            sampleSize = colorCompression;
            isEncoding = false;

                             
                frameTime = 1.0f / framesPerSecond;
                encodingProgressPercent = 0.0f;
                
             
                numberOfFrames = recordTimeInSeconds * framesPerSecond;
                renderedFrames = new GifFrame[numberOfFrames];
                currentFrame = 0;
                gifFilePath = path;
                isRecording = true;
                renderStart = Time.realtimeSinceStartup;
                renderEnd = Time.realtimeSinceStartup + recordTimeInSeconds;
               

        }




        /// <summary>
        /// Only flags the request. The capture runs in the next OnPostRender, once the camera has
        /// finished rendering.
        /// </summary>
        public void SaveGifScreenshot(string filename)
        {
            getScreenshot = true;
            screenshotPath = filename;
            Debug.Log("SaveGifScreenshot");
        }

        /// <summary>
        /// Flags the same kind of deferred capture, but it reads TshirtScreenShotTexture.
        /// </summary>
        public void SaveGifScreenshot1(string filename)
        {
            getTshirtScreenshot = true;
            screenshotPath = filename;
            Debug.Log("SaveGifScreenshot");
        }

        /// <summary>
        /// Reads an area of the camera's pixel size from ScreenshotcameraRenderTexture and saves it
        /// as PNG. It then points the camera back at cameraRenderTexture and hands the file to
        /// Application.OpenURL.
        /// </summary>
        void GetGifScreenshot(string filename)
        {
            RenderTexture.active = ScreenshotcameraRenderTexture ;

            Texture2D screenShot = new Texture2D(mainCamera.pixelWidth, mainCamera.pixelHeight, TextureFormat.RGBA32, false);
            screenShot.filterMode = FilterMode.Point;
            screenShot.ReadPixels(new Rect(0, 0, mainCamera.pixelWidth, mainCamera.pixelHeight), 0, 0);
            screenShot.Apply();
            RenderTexture.active = null;

            Debug.Log("Saving to: " + filename);
            System.IO.File.WriteAllBytes(filename, screenShot.EncodeToPNG());    
            Destroy(screenShot);
                mainCamera.targetTexture = cameraRenderTexture;
            Application.OpenURL(filename);
        }
        /// <summary>
        /// Works like GetGifScreenshot but reads from TshirtScreenShotTexture.
        /// </summary>
        void GetTshirtScreenshot(string filename)
        {
            RenderTexture.active = TshirtScreenShotTexture;

            Texture2D screenShot = new Texture2D(mainCamera.pixelWidth, mainCamera.pixelHeight, TextureFormat.RGBA32, false);
            screenShot.filterMode = FilterMode.Point;
            screenShot.ReadPixels(new Rect(0, 0, mainCamera.pixelWidth, mainCamera.pixelHeight), 0, 0);
            screenShot.Apply();
            RenderTexture.active = null;

            Debug.Log("Saving to: " + filename);
            System.IO.File.WriteAllBytes(filename, screenShot.EncodeToPNG());
            Destroy(screenShot);
            mainCamera.targetTexture = cameraRenderTexture;

            Application.OpenURL(filename);
        }

        public void OnEnable()
        {



        }

        /// <summary>
        /// Unity calls OnPostRender only on scripts attached to a camera, after that camera
        /// renders, so the reads here see the finished image.
        /// </summary>
        public void OnPostRender()
        {        

            if (getScreenshot)
            {
                GetGifScreenshot(screenshotPath);
                getScreenshot = false;
            }
            if (getTshirtScreenshot)
            {
                GetTshirtScreenshot(screenshotPath);
                getTshirtScreenshot = false;
            }



            if (isRecording)
            {
                // Abs keeps the countdown non-negative once elapsed time passes the limit.
                timeLeftAnimating = Mathf.Abs(recordTimeInSeconds - (Time.realtimeSinceStartup - renderStart));
                
                // Captures a frame only when at least frameTime has passed since the last one.
                // Slow frames therefore yield fewer captures, and the array may not fill.
                if (Time.realtimeSinceStartup >= lastRecordedFrame + frameTime)
                {
                    lastRecordedFrame = Time.realtimeSinceStartup;
                    RecordFrame(ref currentFrame);
                }

                // isRecording is checked again because RecordFrame may already have finalized
                // during this call. Without the check, SaveToGif would start twice.
                if (isRecording && Time.realtimeSinceStartup > renderEnd)
                    FinalizeRecording();
            }

            // Escape cancels either recording or encoding by clearing both flags and stopping the
            // encoding coroutine, which is null until a first recording ends. A GIF cut short is
            // closed and deleted.
            if (isRecording && Input.GetKeyDown(KeyCode.Escape))
            {
                isRecording = false;
                isEncoding = false;
                if (coroutine != null) StopCoroutine(coroutine);
            }

            // This block does not run in the same call after the block above, because that block
            // clears isEncoding.
            if (isEncoding && Input.GetKeyDown(KeyCode.Escape))
            {
                isRecording = false;
                isEncoding = false;
                StopCoroutine(coroutine);
                fileStream.Close();
                File.Delete(gifFilePath);
            }
        }
    }
}
