using System;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Text;
using System.Xml.Serialization;

// ReSharper disable once CheckNamespace
namespace SolbeVex.Common.Network
{
    /// <summary>
    /// Wrapper class for .NET framework HTTPWebRequest/HTTPWebResponse
    /// </summary>
    public class HttpNetworkRequest
    {
        /// <summary>
        /// Posts to a URL passing target as the data.
        /// </summary>
        /// <typeparam name="T">The object type.</typeparam>
        /// <param name="target">The target.</param>
        /// <param name="url">The URL.</param>
        /// <param name="timeout">The timeout.</param>
        public static void XmlSerializeAndPost<T>(T target, string url, int timeout)
        {
            // create request to url

            var request = (HttpWebRequest) WebRequest.Create(new Uri(url));
            // Timeout is in milliseconds and covers getting the request stream and the response.
            request.Timeout = timeout;

            request.Method = "POST";
            request.ContentType = new ContentType(MediaTypeNames.Text.Xml) {CharSet = Encoding.UTF8.BodyName}.ToString();


            // serialize stream

            using (var requestStream = request.GetRequestStream())
            {
                // Serializes with the runtime type, not T, so derived objects keep their members.
                // A null target throws NullReferenceException.
                new XmlSerializer(target.GetType()).Serialize(requestStream, target);
            }


            // get response
            request.GetResponse().Close();
        }


        /// <summary>
        /// Posts to a URL passing target as the XML-serialized data.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="target">The target.</param>
        /// <param name="url">The URL.</param>
        public static void XmlSerializeAndPost<T>(T target, string url)
        {
            // The default timeout is 10 seconds.
            XmlSerializeAndPost(target, url, 10 * 1000);
        }
    }
}
