/*
 * Each call builds one multipart/form-data request in memory and then sends it. Every dictionary
 * entry becomes one part between boundary lines, and the closing boundary ends the body. The
 * body's size then becomes the Content-Length before the request stream is opened. The caller gets
 * the HttpWebResponse back and must dispose it unless it asked for a final call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Lannoto.EndPointBackup.Providers.Agent.ErrorReporter.Helpers
{
    /// <summary>
    /// Posts form fields and files as multipart/form-data.
    /// </summary>
    public static class FormUpload
    {
        public class FileParameter
        {
            public byte[] File { get; }
            public string FileName { get; }
            public string ContentType { get; }

            public FileParameter(byte[] file, string fileName, string contentType)
            {
                File = file;
                FileName = fileName;
                ContentType = contentType;
            }
        }

        /// <summary>
        /// A FileParameter value is sent as a file part, any other value as its text. The final
        /// call of an upload needs no answer: its response is closed before it is returned.
        /// </summary>
        public static HttpWebResponse MultipartFormDataPost(string postUrl, string userAgent, Dictionary<string, object> postParameters, bool isFinalCall = false)
        {
            // "N" formats the Guid as 32 hex digits with no dashes, so each request gets its own
            // boundary of ten dashes followed by those digits.
            string boundary = "----------" + Guid.NewGuid().ToString("N");
            var request = (HttpWebRequest)WebRequest.Create(postUrl);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.UserAgent = userAgent;

            using (var body = new MemoryStream())
            {
                foreach (var parameter in postParameters)
                {
                    var file = parameter.Value as FileParameter;
                    // A file part falls back to application/octet-stream when it has no
                    // ContentType. A text part writes its value through string interpolation, so a
                    // null value is sent as empty text.
                    string header = file != null
                        ? $"--{boundary}\r\nContent-Disposition: form-data; name=\"{parameter.Key}\"; filename=\"{file.FileName}\"\r\nContent-Type: {file.ContentType ?? "application/octet-stream"}\r\n\r\n"
                        : $"--{boundary}\r\nContent-Disposition: form-data; name=\"{parameter.Key}\"\r\n\r\n{parameter.Value}";
                    Write(body, header);
                    if (file != null)
                    {
                        body.Write(file.File, 0, file.File.Length);
                    }
                    // This CRLF closes each part, so the next boundary line starts on a fresh
                    // line.
                    Write(body, "\r\n");
                }
                // The closing delimiter is the boundary followed by two dashes.
                Write(body, $"--{boundary}--\r\n");

                // HttpWebRequest needs ContentLength set before GetRequestStream is called, which
                // is why the whole body is buffered first.
                request.ContentLength = body.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    body.WriteTo(requestStream);
                }
            }

            // GetResponse throws a WebException for error status codes, so those never reach the
            // isFinalCall branch.
            var response = (HttpWebResponse)request.GetResponse();
            if (isFinalCall)
            {
                response.Close();
            }
            return response;
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
