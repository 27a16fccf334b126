// Stand-in for the event server: listens at the prefix given on the command line, prints the
// method, path and User-Agent of each request, and answers 200 with an empty body.
using System;
using System.Net;

namespace EventServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:8080/");
            listener.Start();
            Console.WriteLine("Listening on " + string.Join(", ", listener.Prefixes));
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + context.Request.UserAgent);
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }
    }
}
