// Stand-in for the Amazon S3 service, which can't be reached here: a small HTTP server on
// loopback that answers the PUT, GET, HEAD and DELETE object requests that the AWSSDK.S3 client
// sends, path-style (/bucket/key). Objects are kept in memory; any bucket name is accepted and
// signatures are not checked. Run it as `mono S3StandIn.exe http://127.0.0.1:4568/` and point
// the client at it with AWS_ENDPOINT_URL_S3=http://127.0.0.1:4568.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public static class S3StandIn
{
    class StoredObject
    {
        public Byte[] Data;
        public String ETag;
        public DateTime LastModified;
    }

    static readonly Dictionary<String, StoredObject> Objects = new Dictionary<String, StoredObject>();

    static void Main(String[] args)
    {
        Start(args[0]);
        Console.WriteLine("S3 stand-in listening on " + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Starts serving on prefix (e.g. "http://127.0.0.1:4568/") on a background thread.
    /// </summary>
    public static HttpListener Start(String prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        var thread = new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        });
        thread.IsBackground = true;
        thread.Start();
        return listener;
    }

    static void Serve(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        String path = Uri.UnescapeDataString(request.Url.AbsolutePath);
        StoredObject stored;

        try
        {
            switch (request.HttpMethod)
            {
                case "PUT":
                    Byte[] body;
                    using (var buffer = new MemoryStream())
                    {
                        request.InputStream.CopyTo(buffer);
                        body = buffer.ToArray();
                    }
                    if (request.Headers["Content-Encoding"] == "aws-chunked")
                    {
                        body = DecodeChunked(body);
                    }
                    stored = new StoredObject { Data = body, LastModified = DateTime.UtcNow };
                    using (var md5 = MD5.Create())
                    {
                        stored.ETag = "\"" + BitConverter.ToString(md5.ComputeHash(body)).Replace("-", "").ToLowerInvariant() + "\"";
                    }
                    lock (Objects) { Objects[path] = stored; }
                    response.AddHeader("ETag", stored.ETag);
                    break;

                case "GET":
                case "HEAD":
                    lock (Objects) { Objects.TryGetValue(path, out stored); }
                    if (stored == null)
                    {
                        response.StatusCode = 404;
                        if (request.HttpMethod == "GET")
                        {
                            Byte[] error = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Error><Code>NoSuchKey</Code><Message>The specified key does not exist.</Message></Error>");
                            response.ContentType = "application/xml";
                            response.ContentLength64 = error.Length;
                            response.OutputStream.Write(error, 0, error.Length);
                        }
                    }
                    else
                    {
                        response.AddHeader("ETag", stored.ETag);
                        response.AddHeader("Last-Modified", stored.LastModified.ToString("r"));
                        response.ContentLength64 = stored.Data.Length;
                        if (request.HttpMethod == "GET")
                        {
                            response.OutputStream.Write(stored.Data, 0, stored.Data.Length);
                        }
                    }
                    break;

                case "DELETE":
                    lock (Objects) { Objects.Remove(path); }
                    response.StatusCode = 204;
                    break;

                default:
                    response.StatusCode = 405;
                    break;
            }
        }
        finally
        {
            response.Close();
        }
    }

    /// <summary>
    /// Decodes an aws-chunked body: "size;chunk-signature=...\r\n" lines, each followed by that
    /// many bytes and "\r\n", until the chunk of size 0; the trailers after it are skipped.
    /// </summary>
    static Byte[] DecodeChunked(Byte[] body)
    {
        var decoded = new MemoryStream();
        int position = 0;
        while (true)
        {
            int lineEnd = position;
            while (body[lineEnd] != '\r') { lineEnd++; }
            String header = Encoding.ASCII.GetString(body, position, lineEnd - position);
            int size = Convert.ToInt32(header.Split(';')[0], 16);
            if (size == 0) { return decoded.ToArray(); }
            decoded.Write(body, lineEnd + 2, size);
            position = lineEnd + 2 + size + 2;
        }
    }
}
