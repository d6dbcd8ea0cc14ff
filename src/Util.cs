using System;
using System.Collections.Generic;
using System.Net;

namespace Com.Ralnolor.Common
{
    /// <summary>
    /// String, unit and download helpers shared by the print client.
    /// </summary>
    public sealed class Util
    {
        /// <summary>
        /// Template coordinates are screen pixels of the page designer, at 96 DPI.
        /// </summary>
        public static readonly float SRC_DPI = 96f;

        public static bool isBlank(string str)
        {
            return string.IsNullOrWhiteSpace(str);
        }

        public static bool isNotBlank(string str)
        {
            return !isBlank(str);
        }

        /// <summary>
        /// Converts a length in pixels at srcDpi to pixels at dstDpi.
        /// </summary>
        public static float p2p(float value, float srcDpi, float dstDpi)
        {
            return value * dstDpi / srcDpi;
        }

        /// <summary>
        /// Decodes the base64 data that follows the "data:...;base64," header of a data URI.
        /// </summary>
        public static byte[] Str2byte(string dataUri)
        {
            return Convert.FromBase64String(dataUri.Substring(dataUri.IndexOf(',') + 1));
        }

        public static byte[] httpGetByteArray(string url, IDictionary<string, string> headers)
        {
            using (WebClient client = new WebClient())
            {
                if (headers != null)
                {
                    foreach (KeyValuePair<string, string> header in headers)
                    {
                        client.Headers.Add(header.Key, header.Value);
                    }
                }
                return client.DownloadData(url);
            }
        }

        /// <summary>
        /// The first 64 characters of a long string, for logs.
        /// </summary>
        public static string prefix(string str)
        {
            return str == null || str.Length <= 64 ? str : str.Substring(0, 64) + "...";
        }
    }
}
