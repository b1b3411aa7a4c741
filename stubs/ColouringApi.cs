// Stand-in for the colouring API: serves the files of a folder over HTTP on 127.0.0.1, 404 for what is missing.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

public class ColouringApi
{
    public const string Address = "http://127.0.0.1:5071/";
    HttpListener listener = new HttpListener();

    public ColouringApi(string folder)
    {
        listener.Prefixes.Add(Address);
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                string file = Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                Console.WriteLine("ColouringApi: GET " + context.Request.Url.AbsolutePath + " " + context.Response.StatusCode);
                if (File.Exists(file))
                {
                    await context.Response.OutputStream.WriteAsync(File.ReadAllBytes(file));
                }
                context.Response.Close();
            }
        });
    }

    public void Stop()
    {
        listener.Close();
    }
}
