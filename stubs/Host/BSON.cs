// Stand-in for the host program's web-formats helper: the BSON sniffing that src/ calls.
using System;

namespace Fiddler.WebFormats
{
    public static class BSON
    {
        /// <summary>
        /// At least 5 bytes, the little-endian int32 at the front equal to the length, and a
        /// closing 0.
        /// </summary>
        public static bool LooksLikeBSON(byte[] arrData)
        {
            return arrData != null && arrData.Length >= 5 && BitConverter.ToInt32(arrData, 0) == arrData.Length && arrData[arrData.Length - 1] == 0;
        }
    }
}
