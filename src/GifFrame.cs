using UnityEngine;

namespace LineCut.GifEncoder
{
    /// <summary>
    /// One captured frame. A struct, so frames never captured stay default with a null frameBuffer,
    /// which EncodeImageData skips.
    /// </summary>
    public struct GifFrame
    {
        public Color32[] frameBuffer;
    }
}
